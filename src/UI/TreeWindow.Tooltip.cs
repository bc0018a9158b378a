/*
 * Builds and places the hover card for a tree node: ShowTooltip fills the title, body and footer
 * text from the node's state, then LayoutTooltip stacks every piece top to bottom and sizes the
 * card, and PositionTooltip places it. An own jewel in a held socket skips the card and shows the
 * game's item tooltip through SocketItemTip instead. The flags tipSticky and tipPinned are shared
 * by every method here: sticky is the Shift hold, pinned stays set while Alt keeps the tip, and
 * ShowTooltip refuses to switch nodes while either hold is in force.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow
    {
        /// <summary>
        /// Opens a wiki tip at a fixed screen spot, 55% across and 70% up, so (1056, 756) on a
        /// 1920×1080 screen, and when nested is given opens it as child 0 of that tip's article
        /// stack.
        /// </summary>
        internal void TestHover(string key, string nested)
        {
            ShowWikiTip(key, new Vector2(Screen.width * 0.55f, Screen.height * 0.70f));
            if (nested != null)
                wikiTip.GetComponent<WikiArticleStack>()?.ShowChild(0, nested);
        }
        // ---------------------------------------------------------------------
        // Tooltips.
        // ---------------------------------------------------------------------

        // Shift: the shown node stays put until released, so its wiki links can be read.
        public void PinTooltip(PassiveTree.Node n)
        {
            tipSticky = false;
            ShowTooltip(n);     // unpinned here: sticky makes ShowTooltip hold the old node
            // Set after ShowTooltip, because ShowTooltip ends by copying tipSticky into tipPinned,
            // and that was false a moment ago.
            tipPinned = true;
            tipSticky = true;
            TintTip();          // pinned from here on, so the pin mark lights up
        }
        public void UnpinTooltip() { tipSticky = false; }
        /// <summary>
        /// Hides only when Shift is not holding the tip and Alt is not keeping a pinned one; any
        /// other combination leaves the card up.
        /// </summary>
        public void HideTooltipIfFree()
        {
            if (!tipSticky && (!tipPinned || !AltHeld))
                HideTooltip();
        }

        // The pin mark shows whether the tip is held; the edges stay plain white.
        private void TintTip()
        {
            // Same hold test that ShowTooltip and ReleaseTooltip use, so the mark lights exactly
            // when the card refuses to change or close.
            bool held = tipSticky || (tipPinned && AltHeld);
            for (int i = 0; i < tipEdges.Count; i++)
                if (tipEdges[i] != null) tipEdges[i].color = Color.white;
            // The pin mark is built once, on first use, and kept as a callback that takes the held
            // flag.
            if (tipPin == null && tooltip != null) tipPin = UiKit.PinMark(tooltip, 20f, 5.6f);
            tipPin?.Invoke(held);
        }

        /// <summary>
        /// Clears the id only when the node being left is the one recorded, so a leave event for an
        /// older node that comes after the enter event for a new one does not wipe the new hover.
        /// </summary>
        public void HoverNode(string id, bool on)  // hover target id
        {
            if (on)
            {
                hoverNodeId = id;
            }
            else if (hoverNodeId == id)
            {
                hoverNodeId = null;
            }
        }

        /// <summary>
        /// Fills the card for node n in a fixed order: early exits, then body text, then footer,
        /// then layout, position and side panels.
        /// </summary>
        public void ShowTooltip(PassiveTree.Node n)  // shown node
        {
            // Class nodes have their own tooltip, taken from the matching class view; with no view
            // found nothing is shown at all.
            if (ClassTrees.IsClassNode(n))
            {
                ClassNodeView cv = System.Linq.Enumerable.FirstOrDefault(classViews.Values, x => x != null && x.Class.Node == n);  // class
                if (cv != null) ShowClassTooltip(cv, null);
                return;
            }
            // In craft mode the tip draws above the window's own canvas.
            craftSharedTip = false;
            craftTipChunk = null;
            Canvas tipCanvas = tooltip != null ? tooltip.GetComponent<Canvas>() : null;
            if (tipCanvas != null)
            {
                // Only craft mode lifts the card onto its own sort order, one step above the
                // window canvas; otherwise it sorts with its parent.
                tipCanvas.overrideSorting = craftMode;
                if (craftMode) tipCanvas.sortingOrder = canvas.sortingOrder + 1;
            }

            // A Shift-held tip is tied to its node: never switch the tip to another node
            // while held, or it slides under the cursor mid-read.
            if ((tipSticky || (tipPinned && AltHeld)) && tipNode != null && tipNode != n) return;
            // With no bound owner there is no state to read, so the card keeps whatever it last
            // showed.
            if (bound == null) return;

            // Your own jewel at a socket: the jewel's tip is the whole explanation, the node name and the shared
            // description under it would only repeat it.
            if (SocketItemTip(n))
            {
                // The plain card and the damage panel are both hidden while the item tooltip is
                // up.
                if (tooltip != null) tooltip.gameObject.SetActive(false);
                if (dmgPanel != null) dmgPanel.gameObject.SetActive(false);
                trailSocket = n;
                // trailSocket is kept only when the trail panel exists and FillTrailPanel reports
                // it filled, so HideSocketTip knows whether it must hide that panel.
                if (dmgPanel == null || !FillTrailPanel(n)) trailSocket = null;
                // Clearing tipNode makes the next ShowTooltip count as a new node, which also
                // resets hoveredOption.
                tipNode = null;
                return;
            }
            trailSocket = null;

            // A hovered option index belongs to one node; switching nodes drops it to -1, while
            // showing the same node again keeps it.
            if (tipNode != n) hoveredOption = -1;
            tipNode = n;
            // Last sibling draws on top of the window's other children.
            if (tooltip != null) tooltip.SetAsLastSibling();
            tooltip.gameObject.SetActive(true);

            ITreeModel model = Model;
            string kind = KindWord(n.Size);

            tipTitle.text = model.TitleOf(n);
            tipKind.text = model.KindLine(n, kind);
            tipStats = null;   // filled in by TooltipBody for stated nodes

            // Muted wraps each line in its own strike pair, so "A\nB" becomes
            // "<s>A</s>\n<s>B</s>", and the reason it is muted follows in green.
            string body = Wiki.Mark(TooltipBody(n));
            if (!craftMode && bound.AreaFx.Muted.Contains(n.Id))
                // A muted node is struck through, with what mutes it underneath.
                body = "<s>" + body.Replace("\n", "</s>\n<s>") + "</s>\n<color=#7FA572>" + MutedBy(n) + "</color>";
            else if (!craftMode && bound.AreaFx.Granted.Contains(n.Id))
                body += "\n<color=#7FA572>" + L.Id("ui.jewel.choir-granted", "Works without a point: the Choir of the Unburied") + "</color>";
            // Tear and keystone-area lines are extra context for the live tree, so craft mode
            // leaves them out.
            if (!craftMode)
                foreach (string g in GemEffects.TearLines(bound, n))
                    body += "\n<color=#E8848A>" + Wiki.Mark(g) + "</color>";
            if (!craftMode)
                foreach (string line in KeystoneAreas.Lines(bound, n))
                    body += "\n<color=#6BFFD1>" + Wiki.Mark(line) + "</color>";
            // Prepended last, so the disabled notice sits above any muted, granted or area lines.
            if (n.Broken)
                body = "<color=#e0563c>" + L.Id("ui.tree.this-node-is-temporarily-disabled", "This node is temporarily disabled: the author took it out until it is fixed.") + "</color>\n" + body;
            // A socket drops the node description entirely: the title becomes a wiki-linked "Jewel
            // Socket" and the body is the socket note alone.
            if (IsSocket(n))
            {
                string jw = Wiki.Wrap("jewel", L.Id("ui.jewel.socket-holds-word", "Jewel"));  // jewel
                tipTitle.text = string.Format(L.Id("ui.jewel.socket-title-linked", "{0} Socket"), jw);
                body = "";
                body = RavenSocketNote(n);
            }
            tipBody.text = body;

            int refund = Progress.NodeCost(n);
            string refundHint = refund > 0
                ? (Progress.PayWith == Progress.RespecPay.Eyes
                    ? string.Format(L.Id("ui.tree.right-click-take-the-point", "Right-click: take the point back for {0} greydwarf eyes (you have {1})."), refund, bound.Purse())
                    : string.Format(L.Id("ui.tree.rmb-refund-a-point-for", "RMB — refund a point for {0} coins (you have {1})."), refund, bound.Purse()))
                : L.Id("ui.tree.rmb-refund-a-point", "RMB — refund a point.");
            // held and queueHint feed the footer chain below.
            bool held = model.IsHeld(n.Id);
            string queueHint = model.FootNote(n);

            // The first matching branch wins, so order is meaning: pending picks, then refund
            // marks, respec mode, a blocking queue hint, broken nodes, option changes, two-step
            // masteries, plain masteries, sockets, held nodes, queueable nodes, and last the
            // no-points or not-connected reasons. A pending mastery with options left gets the
            // free repick line rather than the plain selected line.
            tipFoot.text = pendingAdd.Contains(n.Id) && n.IsMastery && !TwoStepNode(n) && !NothingToChoose(n)
                ? L.Id("ui.tree.selected-lmb-repick", "Selected. LMB — pick another option for free, RMB removes it, \"Apply points\" confirms.")
                : pendingAdd.Contains(n.Id)
                ? L.Id("ui.tree.selected-lmb-or-rmb-removes", "Selected. LMB or RMB removes it, \"Apply points\" confirms.")
                : refundSel.Contains(n.Id)
                ? L.Id("ui.tree.marked-for-refund-lmb-or", "Marked for refund. LMB or RMB — unmark.")
                : respec
                ? (held ? L.Id("ui.tree.lmb-mark-for-refund", "LMB — mark for refund.")
                        : L.Id("ui.tree.node-not-allocated", "Node not allocated."))
                : !held && queueHint != null && !CanQueue(n)
                ? queueHint
                : n.Broken
                ? (held ? L.Id("ui.tree.taken-and-kept-as-a", "Taken and kept as a road: its bonuses do nothing, the point is not lost.")
                        : L.Id("ui.tree.not-working-for-now-cannot", "Not working for now — cannot be taken."))
                : held && switchOpt.ContainsKey(n.Id)
                ? string.Format(L.Id("ui.tree.option-change-marked", "Option change marked: \"Apply changes\" pays {0}. LMB — pick another, RMB — cancel the change."), PriceShort(SwitchCostOf(n)))
                : TwoStepNode(n) && refundOpt.Contains(n.Id)
                ? L.Id("ui.tree.mastery-option-marked-for-refund", "Mastery option marked for refund. RMB again — the whole node.")
                : TwoStepNode(n) && pendingChoice.ContainsKey(n.Id)
                ? L.Id("ui.tree.mastery-option-selected", "Mastery option selected: \"Apply points\" buys it for 1 point. RMB — unselect it.")
                : TwoStepNode(n) && held && !OptBought(n.Id)
                ? L.Id("ui.tree.lmb-pick-mastery-option-1-point", "LMB — pick a mastery option for 1 more point.") + "  ·  " + L.Id("ui.tree.rmb-mark-for-refund", "RMB — mark for refund.")
                : TwoStepNode(n) && held
                ? L.Id("ui.tree.lmb-change-option-rmb-refund-option", "LMB — change the option  ·  Shift+LMB — next  ·  RMB — refund the option first, then the node.") + " " + string.Format(L.Id("ui.tree.option-change-price", "Changing the option is a respec: {0}."), PriceShort(SwitchCostOf(n)))
                : TwoStepNode(n) && CanQueue(n)
                ? L.Id("ui.tree.lmb-take-node-then-option", "LMB — take the node for 1 point; its mastery option is the next point.")
                : n.IsMastery && held && NeedsChoice(n.Id)
                ? L.Id("ui.tree.no-option-chosen-first-free", "No option chosen: the node gives nothing yet. LMB — choose one, the first pick is free.")
                : n.IsMastery && held
                ? L.Id("ui.tree.lmb-choose-a-mastery-shift", "LMB — choose a mastery  ·  Shift+LMB — next option.") + " " + string.Format(L.Id("ui.tree.option-change-price", "Changing the option is a respec: {0}."), PriceShort(SwitchCostOf(n)))
                : n.IsMastery && CanQueue(n)
                ? L.Id("ui.tree.lmb-pick-an-option-and", "LMB - pick an option and queue the node.")
                : held && IsSocket(n) && CursorHasJewel
                ? L.Id("ui.jewel.lmb-set-here", "LMB — set the jewel here.")
                : held && IsSocket(n) && Jewels.In(n.Id) != null
                ? L.Id("ui.jewel.rmb-lift", "RMB — take the jewel out onto the cursor; LMB on another socket sets it there.")
                : held && IsSocket(n)
                ? L.Id("ui.jewel.tab-here", "Tab — open your inventory, pick a jewel and LMB here.") + "  ·  " + L.Id("ui.tree.rmb-mark-for-refund", "RMB — mark for refund.")
                : held
                ? L.Id("ui.tree.allocated", "Allocated.") + " " + L.Id("ui.tree.rmb-mark-for-refund", "RMB — mark for refund.") + "  ·  " + string.Format(L.Id("ui.tree.rmb-refund-it-at-once", "{0}+RMB - refund it at once."), QuickKey)
                : CanQueue(n)
                ? L.Id("ui.tree.lmb-choose-for-1-point", "LMB — choose for 1 point.") + "  ·  " + string.Format(L.Id("ui.tree.lmb-take-it-at-once", "{0}+LMB - take it at once."), QuickKey)
                : PendingPointsLeft <= 0
                ? L.Id("ui.tree.no-points-available", "No points available.")
                : L.Id("ui.tree.unavailable-not-connected-to-your", "Unavailable: not connected to your allocated nodes.");

            // A node in the shown build gets its pick named, in the phantom ring colour, above the
            // normal footer; a choice index outside the option list falls back to a plain
            // "present" line.
            if (IsPhantom(n.Id))
            {
                int pc = PhantomChoiceOf(n.Id);  // the shown build's pick here
                string pick = pc >= 0 && n.Options != null && pc < n.Options.Count
                    ? string.Format(L.Id("ui.tree.in-the-shown-build", "In the shown build: {0}."), n.Options[pc].Title) : L.Id("ui.tree.present-in-the-shown-build", "Present in the shown build.");
                tipFoot.text = "<color=" + TreeStyle.Hex(TreeStyle.PhantomRing) + ">" + pick + "</color>"
                    + (tipFoot.text.Length > 0 ? "\n\n" + tipFoot.text : "");
            }
            // When the tooltip is held by Shift, say how to let it go.
            if (tipSticky) tipFoot.text += "\n<color=#78bcf5>" + L.Id("ui.tree.tooltip-held-esc-or-a", "Tooltip held. Esc or a click on the tree lets it go.") + "</color>";
            // The shelf text goes above everything, so the final footer reads shelf, phantom pick,
            // action hint, then the held note.
            if (shelfOf.Length > 0)
                tipFoot.text = shelfOf + (tipFoot.text.Length > 0 ? "\n\n" + tipFoot.text : "");

            // A portal is named in runes; the plain title stays for everything else.
            if (tipRunes != null)
            {
                // Only portal-sized nodes get runes; every other node hides the rune line, and
                // LayoutTooltip then shows the plain title.
                bool runed = n.Size == NodeSize.Portal;
                tipRunes.gameObject.SetActive(runed);
                if (runed)
                    // id|name, so two portals reading the same English word still spell differently.
                    tipRunes.Letters = RuneLine.Spell(n.Id + "|" + n.Name, 13);
            }

            // FootRich and wiki markup run once over the finished footer, after every piece has
            // been joined.
            tipFoot.text = Wiki.Mark(FootRich(tipFoot.text));
            // The corrupt caution shows only outside craft mode and only for nodes FallenRunes
            // counts as in its zone; LayoutTooltip reserves space for it only while it is active.
            if (tipCorrupt != null) tipCorrupt.gameObject.SetActive(!craftMode && FallenRunes.InZone(n));
            // After each show the pinned flag matches the Shift hold, so a pin left over from Alt
            // does not outlive a node change.
            tipPinned = tipSticky;
            // LayoutTooltip sets the card's final height, so the size is settled by the time
            // PositionTooltip runs.
            LayoutTooltip();
            PositionTooltip();
            if (craftMode)
            {
                // Craft mode shows no damage panel.
                if (dmgPanel != null) dmgPanel.gameObject.SetActive(false);
            }
            else FillDmgPanel(n);
            TintTip();             // layout may have rebuilt the pin, repaint after it

        }

        // Your own jewel at a held socket shows the game's item tooltip. A boost from
        // corrupt magic or from the socket's reach is written into its custom data first.
        private bool SocketItemTip(PassiveTree.Node n)
        {
            // Any earlier socket tip is cleared first, so every false return below leaves nothing
            // on screen.
            HideSocketTip();
            // The item tooltip is used only for a held socket outside craft mode whose jewel is
            // not lifted onto the cursor.
            if (craftMode || !IsSocket(n) || !Model.IsHeld(n.Id) || Jewels.Lifted == n.Id) return false;
            ItemDrop.ItemData jewel = Jewels.ItemOf(Jewels.GemIn(n.Id));
            InventoryGui inv = InventoryGui.instance;
            // The tooltip prefab is borrowed from the inventory grid's element prefab, so the
            // jewel tip looks like any other item tip.
            UITooltip elementTip = inv != null && inv.m_playerGrid != null && inv.m_playerGrid.m_elementPrefab != null
                ? inv.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true) : null;
            if (jewel == null || elementTip == null) return false;
            // Corrupt magic scales with current progress; a Mirror Vow jewel replaces that with
            // the socket's own reach value.
            float boost = GemEffects.CorruptMagic(jewel) ? GemEffects.CorruptMagicBoost(Progress.Current) : 0f;
            if (Jewels.IsMirrorVow(jewel.m_dropPrefab?.name))
                boost = RavenTree.SocketEffect(n.Id, bound.Owner);   // the current reach, marks included
            // Only a nonzero boost is written, in invariant culture, so 1.5 is stored as "1.5" and
            // never "1,5" on machines with a comma decimal mark.
            if (boost != 0f)
                jewel.m_customData["pt.view.socket-boost"] = boost.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The anchor and its UITooltip are made once under the inventory and then reused, each
            // time taking the borrowed prefab.
            if (socketAnchor == null)
            {
                GameObject go = new GameObject("PT_SocketTipAnchor", typeof(RectTransform));
                go.transform.SetParent(inv.transform, false);
                socketAnchor = (RectTransform)go.transform;
                socketAnchor.sizeDelta = new Vector2(8f, 8f);
                socketTip = go.AddComponent<UITooltip>();
                socketTip.m_tooltipPrefab = elementTip.m_tooltipPrefab;
            }
            // The anchor moves to the pointer before the hover starts, so the game tooltip opens
            // where the cursor is.
            socketAnchor.SetAsLastSibling();
            socketAnchor.position = ZInput.pointerPosition;
            ItemTooltip.Bind(socketTip, jewel);
            socketTip.m_topic = jewel.m_shared.m_name;
            socketTip.m_text = jewel.GetTooltip();
            socketTip.OnHoverStart(socketAnchor.gameObject);

            // The opened tooltip gets a canvas sorted 20 above the window, which also clears the
            // craft card's +1, and is snapped to the pointer.
            GameObject shown = UITooltip.m_tooltip;
            if (shown != null)
            {
                shown.SetActive(true);
                Canvas tipCanvas = shown.GetComponent<Canvas>();
                if (tipCanvas == null) tipCanvas = shown.AddComponent<Canvas>();
                tipCanvas.overrideSorting = true;
                tipCanvas.sortingOrder = canvas.sortingOrder + 20;
                shown.transform.position = ZInput.pointerPosition;
            }
            return true;
        }

        private void HideSocketTip()
        {
            // The game tooltip is hidden only while it belongs to this socket, so other item tips
            // are left alone.
            if (socketTip != null && UITooltip.m_current == socketTip) UITooltip.HideTooltip();
            // Clearing trailSocket also hides the damage panel that showed its trail.
            if (trailSocket != null)
            {
                trailSocket = null;
                if (dmgPanel != null) dmgPanel.gameObject.SetActive(false);
            }
        }

        public void ReleaseTooltip()
        {
            HideSocketTip();
            if (tooltip == null || !tooltip.gameObject.activeSelf) return;
            // While Alt is down, or the tip is already pinned, release only pins it; it closes
            // later through HideTooltipIfFree.
            if (AltHeld || tipPinned) { tipPinned = true; return; }   // held until the key comes up
            HideTooltip();
        }

        // Lays the card out top to bottom and sizes it to its content.
        private void LayoutTooltip()
        {
            // w is the 480-wide card less the padding on both sides, the width every full-width
            // piece below shares.
            float pad = S(40f);
            float w = 480f - 2 * pad;

            // ---- title, heavyweight, centred between the flanking lines -----
            float titleFont = 44.8f;
            // Measure the title so it can grow taller on its own (two-line names)
            // and so clamping uses the real text height even when it is short.
            float titleTextH = tipTitle.GetPreferredValues(tipTitle.text, 364.8f - S(24f), 0f).y;
            // Centres the measured title inside the 44.8 title band: a 30-high title sits at -(5.6
            // + 7.4) = -13, while a 90-high two-line title gives -(5.6 - 22.6) = +17 and rises
            // into the band above.
            Place(tipTitle.rectTransform, 240f, -(5.6f + (titleFont - titleTextH) / 2f),
                  364.8f - S(24f), titleTextH, new Vector2(0.5f, 1f));

            // The component name in runes, over the title's own slot and size.
            bool runed = tipRunes != null && tipRunes.gameObject.activeSelf && tipRunes.Letters.Length > 0;
            // Runes and title share one slot, so exactly one of them shows.
            if (tipTitle != null) tipTitle.enabled = !runed;
            if (runed)
            {
                float rw = 364.8f - S(40f);   // frame line to frame line, the gap kept for the lines and grain
                // Each letter is given half a unit of the width: 13 letters divide rw by 6.5, so
                // an rw of 325 asks for 50 and is capped at 44.8 × 0.92 ≈ 41.2.
                tipRunes.Size = Mathf.Clamp(rw / (tipRunes.Letters.Length * 0.5f), S(16f), titleFont * 0.92f);
                Place(tipRunes.rectTransform, 240f, -(5.6f + titleFont / 2f), rw, tipRunes.Size, new Vector2(0.5f, 0.5f));
            }

            // ---- kind line and the top band's ornaments ----------------------------
            float y = HeadH + S(16);
            // y is the running top of the next piece, growing downward from the head band; the
            // kind line and its ornaments stay hidden.
            tipKind.gameObject.SetActive(false);        // the name already states the kind/type
            tipDivL.gameObject.SetActive(false);
            tipDivR.gameObject.SetActive(false);
            tipDiamond.gameObject.SetActive(false);

            // ---- body: the wiki text ----
            float bodyH = tipBody.text.Length > 0 ? tipBody.GetPreferredValues(tipBody.text, w, 0f).y : 0f;
            // Empty body text gets zero height and no gap, so the next piece starts right under
            // the head.
            Bar(tipBody.rectTransform, -y, bodyH, pad);
            y += bodyH + (bodyH > 0 ? S(16) : 0);

            // ---- bullets beside the marked lines ---
            // A dot hangs centre-on-midline beside the first letter of every line that carries one.
            tipBody.ForceMeshUpdate();
            // The text info is read after the forced mesh update, so character positions match the
            // text just set.
            TMP_TextInfo bodyInfo = tipBody.textInfo;
            for (int i = 0; i < tipMarkers.Count; i++) tipMarkers[i].gameObject.SetActive(false);
            // markerAt holds character indices into the body; the first one past the rendered
            // characters ends the loop, and an empty MarkerIndent places no dots.
            for (int li = 0; li < markerAt.Count && MarkerIndent.Length > 0; li++)
            {
                int c = markerAt[li];
                if (c >= bodyInfo.characterCount) break;
                TMP_CharacterInfo lch = bodyInfo.characterInfo[c];
                Image dot = Marker(li);
                dot.gameObject.SetActive(true);
                // The dot sits S(10) past the line's first glyph origin, halfway between its
                // ascender and descender.
                dot.rectTransform.anchoredPosition = new Vector2(lch.origin + S(10f), (lch.ascender + lch.descender) / 2f);
            }

            // ---- craft progress bar sits above the offered choices ---
            y = LayoutCraftProgress(y, pad, w);

            // ---- the offered forks ------------------------------------------------
            for (int i = 0; i < tipRows.Count; i++) tipRows[i].img.gameObject.SetActive(false);
            // Rows are taken from rowsOf; Row(i) gives the UI parts, and spare rows stay hidden
            // from the loop above.
            for (int i = 0; i < rowsOf.Count; i++)
            {
                var (box, title, text, button) = Row(i);
                box.gameObject.SetActive(true);
                (string t, string te, RowPick mark) = rowsOf[i];
                // picked means chosen on this node; other also counts a pick marked elsewhere,
                // which drives the selector sprite and text colour.
                bool picked = mark == RowPick.Here, other = picked || mark == RowPick.Elsewhere;
                bool greenHere = picked;
                bool noGo = mark == RowPick.Disabled || mark == RowPick.Broken;

                // A two-step node that is not held locks its rows, all but the ones marked elsewhere.
                bool locked = tipNode != null && TwoStepNode(tipNode)
                        && !(craftMode ? CraftHeld(tipNode.Id) && !refundSel.Contains(tipNode.Id) || pendingAdd.Contains(tipNode.Id) : HeldAfterPending(tipNode.Id))
                        && mark != RowPick.Elsewhere;

                // Only the row picked here gets the selected frame; everything else uses the
                // normal one.
                box.sprite = UiKit.Ctl(greenHere ? "option-selected" : "option-normal", RowBorder);
                box.color = picked ? Color.white
                    : noGo ? new Color(0.55f, 0.53f, 0.52f)
                    : mark == RowPick.Elsewhere ? new Color(AttrScale, 0.64f, 0.66f) : new Color(0.82f, 0.85f, 0.86f);

                // Selectors are set only where one exists for the row; a locked row shows the
                // padlock at 24 instead of the 30 selector.
                if (i < rowSelectors.Count)
                {
                    rowSelectors[i].sprite = locked ? UiKit.Padlock : UiKit.Ctl(other ? "selector-selected" : "selector-normal", null);
                    rowSelectors[i].rectTransform.sizeDelta = Vector2.one * S(locked ? 24 : 30);
                    rowSelectors[i].color = locked ? RowElsewhereC : mark == RowPick.Elsewhere ? RowElsewhereC : Color.white;
                }

                // The hover lift follows whether the row can be clicked.
                var hover = box.GetComponent<Button>();
                // The hover sprite follows the row's current frame, so a picked row does not flash
                // the hover frame.
                hover.spriteState = new SpriteState
                {
                    highlightedSprite = greenHere ? box.sprite : UiKit.Ctl("option-hover", RowBorder), // the picked row keeps its own sprite
                    pressedSprite = UiKit.Ctl("option-selected", RowBorder),
                    selectedSprite = box.sprite,
                    disabledSprite = box.sprite
                };
                // A row can be clicked only when it is not disabled, broken or locked, the node is
                // held, pending or queueable, and, in craft mode, the pick is not elsewhere.
                hover.interactable = !noGo && !locked && tipNode != null
                    && (Model.IsHeld(tipNode.Id) || IsPending(tipNode.Id) || CanQueue(tipNode)) && (!craftMode || mark != RowPick.Elsewhere);
                // A row that cannot be clicked takes this tint in place of the colour chosen
                // above.
                if (!hover.interactable) box.color = new Color(0.7f, ArrowMinScale, ArrowMinScale);

                // A description that only repeats the title is dropped; otherwise the title links to it.
                if (te.Length > 0 && PlainText(te) == PlainText(t)) { t = StripColour(te); te = ""; }
                // A remaining description turns into a link on the title and is not printed under
                // it, so the row ends with an empty text.
                if (te.Length > 0) { t = OptionTitleLink(i, t, te); te = ""; }
                title.text = t + OptionMark(mark); title.color = picked ? RowTitleOnC : noGo || locked || mark == RowPick.Elsewhere ? RowElsewhereC : RowTitleC;
                text.text = Wiki.Mark(te); text.color = other ? RowTextC : noGo || locked ? RowElsewhereC : RowTextFreeC;

                // Title and text share a width that leaves the selector column and a right margin.
                float tw = w - S(72) - 38f, th = title.GetPreferredValues(t, tw, 0f).y;
                float eh = te.Length > 0 ? text.GetPreferredValues(te, tw, 0f).y : 0f;
                // Rows are at least 70 high: a 24-high title with no text gives 52 and becomes 70;
                // a 30 title with 40 of text gives 98.
                float rh = Mathf.Max(70f, 12f + th + 4f + eh + 12f);
                Place(box.rectTransform, pad, -y, w, rh, new Vector2(0f, 1f));
                Place(title.rectTransform, S(72), -12f, tw, th, new Vector2(0f, 1f));
                Place(text.rectTransform, S(72), -(12f + th + 4f), tw, eh, new Vector2(0f, 1f));
                y += rh + 8f;
            }
            // A small extra gap follows the rows only when any were laid out.
            if (rowsOf.Count > 0) y += S(4);

            // ---- the trailing blocks ------
            for (int i = 0; i < tipBlocks.Count; i++) tipBlocks[i].img.gameObject.SetActive(false);
            // Blocks follow the same pattern as rows: all hidden first, then one per blocksOf
            // entry.
            for (int i = 0; i < blocksOf.Count; i++)
            {
                var (panel, head, bodyText) = Block(i);
                panel.gameObject.SetActive(true);
                head.text = blocksOf[i].head; bodyText.text = Wiki.Mark(blocksOf[i].body);
                // The head is narrowed by the tab width, so it does not run under the tab; the
                // body uses the full inner width.
                float tw = w - S(40f) - S(TabH), hh = head.GetPreferredValues(head.text, tw, 0f).y;
                float tx = bodyText.GetPreferredValues(bodyText.text, w - S(40f), 0f).y;
                // Block height is padding, head, gap, body and padding, so an empty body still
                // leaves a framed head.
                float ph = S(20) + hh + S(8) + tx + S(20);
                Place(panel.rectTransform, pad, -y, w, ph, new Vector2(0f, 1f));
                Place(head.rectTransform, S(20), -S(20), tw, hh, new Vector2(0f, 1f));
                Place(bodyText.rectTransform, S(20), -(S(20) + hh + S(8)), w - S(40f), tx, new Vector2(0f, 1f));
                y += ph + S(14);
            }

            // ---- developer: hold Alt for the fields behind the wording ----
            bool keysOn = AltHeld && extraKeys.Length > 0;
            // The Alt field list shows only with Alt down and keys present; its rule, keys and
            // values switch together.
            tipExtraRule.gameObject.SetActive(keysOn);
            tipKeys.gameObject.SetActive(keysOn);
            tipVals.gameObject.SetActive(keysOn);
            if (keysOn)
            {
                y += S(10);
                Place(tipExtraRule.rectTransform, pad, -y, w, 1, new Vector2(0f, 0.5f));
                y += S(16);
                tipKeys.text = extraKeys;
                tipVals.text = extraVals;
                float kw = S(150), vw = w - kw - S(12);
                float kh = tipKeys.GetPreferredValues(extraKeys, kw, 0f).y;
                float vh = tipVals.GetPreferredValues(extraVals, vw, 0f).y;
                // Keys and values sit side by side, so the taller column sets the height.
                float eh = Mathf.Max(kh, vh);
                Place(tipKeys.rectTransform, pad, -y, kw, eh, new Vector2(0f, 1f));
                Place(tipVals.rectTransform, pad + kw + S(12), -y, vw, eh, new Vector2(0f, 1f));
                y += eh + S(6);
            }

            // ---- the single trailing rule above the footer --------------------
            y += S(6);
            // The footer rule is always placed, even when nothing sits between it and the body.
            Place(tipFootLine.rectTransform, pad, -y, w, 1, new Vector2(0f, 0.5f));
            y += S(14);

            // ---- footer instruction, compact ---------------------------------
            float footH = tipFoot.GetPreferredValues(tipFoot.text, w, 0f).y;
            // The footer is the last text band; its height plus S(30) of bottom margin closes the
            // card unless the caution follows.
            Bar(tipFoot.rectTransform, -y, footH, pad);
            y += footH + S(30);

            // ---- the caution this node carries, full width at the foot --------
            if (tipCorrupt != null && tipCorrupt.gameObject.activeSelf)
            {
                y -= S(ZoomSpeed);   // pulls it closer to the footer band
                // The caution band is a fixed S(38) high at full width.
                Place(tipCorrupt.rectTransform, pad, -y, w, S(38), new Vector2(0f, 1f));
                y += S(38) + S(16);
            }

            // Size the card to its wording, and stretch the grain over the exact card.
            tooltip.sizeDelta = new Vector2(480f, y);
            // The grain texture repeats once per S(96) in each direction, so a taller card shows
            // more grain and never a stretched one.
            if (tipGrain != null) tipGrain.uvRect = new Rect(0f, 0f, 480f / S(96f), y / S(96f));

            // Styling runs after every text and size is set; rows and blocks use their counts from
            // this layout.
            Dress(tipBody); Dress(tipFoot); Dress(tipTitle);
            for (int i = 0; i < rowsOf.Count; i++) { Dress(tipRows[i].text); Dress(tipRows[i].title); }
            for (int i = 0; i < blocksOf.Count; i++) Dress(tipBlocks[i].body);
        }

        // Rect setups read better named than spelled fourteen times over.
        private static void Place(RectTransform rt, float x, float y, float w, float h, Vector2 pivot)
        {
            // Anchoring at the top left makes x run right and a negative y run down from the
            // card's top edge, which is why callers pass -y.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = pivot;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }
    }
}
