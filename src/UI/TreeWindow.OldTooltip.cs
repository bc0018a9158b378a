/*
 * Builds, fills and lays out the hover tooltip for passive-tree nodes. ShowTooltip picks one of
 * three paths: class nodes go to the class tooltip, a held socket with a jewel borrows the game's
 * own inventory item tooltip through SocketItemTip, and every other node gets its title, body and
 * footer text from the model and the current selection state. LayoutTooltip then stacks the
 * sections top to bottom and sizes the panel to the total height. The methods share tipNode,
 * tipSticky, tipPinned, trailSocket and dmgPanel: HideSocketTip and ReleaseTooltip clear what
 * ShowTooltip set up. BuildDmgPanel creates the effects panel hidden, and DmgRow adds its rows to
 * a pool only when they are first needed.
 */
using BepInEx; using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree;
using System; using System.Collections.Generic;
using System.Globalization; using System.IO; using System.Linq;
using TMPro; using UnityEngine; using UnityEngine.UI;

namespace PassiveTree.UI {
    public partial class TreeWindow : MonoBehaviour, IWikiHost {
        /// <summary>
        /// Runs on hover, in a fixed order: the class-node check, then canvas sorting, then the
        /// hold guard, then the socket path, then text filling, and last the layout, which measures
        /// the text set above.
        /// </summary>
        public void ShowTooltip(Node n)
        {
            if (ClassTrees.IsClassNode(n)) {
                // Uses the first live view whose class node is n. If there is none, nothing is
                // shown, but the method still returns here so the node tooltip is never used for a
                // class node.
                ClassNodeView hcc = classViews.Values.FirstOrDefault(x => x != null && x.Class.Node == n);
                if (hcc != null) ShowClassTooltip(hcc);
                return;
            }
            // Clears the craft-shared state on every hover before any path is chosen.
            craftSharedTip = false;
            craftTipChunk = null;
            Canvas tipCanvas = tooltip != null ? tooltip.GetComponent<Canvas>() : null;
            if (tipCanvas != null) {
                // In craft mode the tooltip canvas sorts one step above the tree canvas so it
                // draws on top. Outside craft mode overrideSorting is off and the tooltip follows
                // its parent's order. This runs even when the hold guard below keeps the old node.
                tipCanvas.overrideSorting = craftMode;
                if (craftMode) tipCanvas.sortingOrder = canvas.sortingOrder + 1;
            }
            // A held or ALT-pinned tooltip stays on its node.
            if ((tipSticky || (tipPinned && AltHeld)) && tipNode != null && tipNode != n) return;
            // Without a bound character there is nothing to show, and the previous tooltip state
            // is left as it was.
            if (bound == null) return;
            // A socket holding a jewel shows the jewel's own tooltip, the same that inventory shows,
            if (SocketItemTip(n)) {
                // The node tooltip and damage panel are hidden because the borrowed item tooltip
                // replaces them.
                if (tooltip != null) tooltip.gameObject.SetActive(false);
                if (dmgPanel != null) dmgPanel.gameObject.SetActive(false);
                trailSocket = n;
                // trailSocket stays set only when a damage panel exists and FillTrailPanel reports
                // success. Otherwise it is cleared, so HideSocketTip has nothing to hide later.
                if (dmgPanel == null || !FillTrailPanel(n)) trailSocket = null;
                // tipNode is cleared so the hold guard above does not keep a socket that shows the
                // item tooltip.
                tipNode = null; return;
            }
            trailSocket = null;
            // The hovered option resets only when the node changes, so re-showing the same node
            // keeps the hovered row.
            if (tipNode != n) hoveredOption = -1;
            tipNode = n;
            if (tooltip != null) tooltip.transform.SetAsLastSibling();
            tooltip.gameObject.SetActive(true);
            ITreeModel model = Model;
            string size = KindWord(n.Size);
            tipTitle.text = model.TitleOf(n);
            tipKind.text = model.KindLine(n, size);
            // tipStats is cleared on each fill.
            tipStats = null;
            // Tooltip body if any.
            string body = Wiki.Mark(TooltipBody(n));
            if (!craftMode) {
                // Muted is checked before Granted, so a node in both sets shows only the muted
                // note. Each line gets its own strike tags, because every newline is replaced by a
                // close tag, a newline and an open tag: "A\nB" becomes "<s>A</s>\n<s>B</s>", and
                // the green note follows unstruck.
                if (bound.AreaFx.Muted.Contains(n.Id)) {
                    body = "<s>" + body.Replace("\n", "</s>\n<s>") + "</s>\n" + "<color=#7FA572>" +
                           L.Id("ui.jewel.choir-muted", "Silenced by the Choir of the Unburied") + "</color>";
                } else if (bound.AreaFx.Granted.Contains(n.Id)) {
                    body += "\n<color=#7FA572>" + L.Id("ui.jewel.choir-granted", "Works without a point: the Choir of the Unburied") + "</color>";
                }
                // Each tear line is added in red, with wiki marks applied to that line alone.
                foreach (string line in GemEffects.TearLines(bound, n)) {
                    body += "\n<color=#E8848A>" + Wiki.Mark(line) + "</color>";
                }
            }
            // The disabled warning goes in front of the body and is also added in craft mode.
            if (n.Broken)
                body = "<color=#e0563c>" +
                       L.Id("ui.tree.this-node-is-temporarily-disabled", "This node is temporarily disabled: the author took it out until it is fixed.") +
                       "</color>\n" + body;
            // A socket shows only its title.
            if (IsSocket(n)) {
                // The socket title links its word to the wiki. The body is emptied after every
                // note above was added, so a socket shows none of them.
                string jewelWord = Wiki.Wrap("jewel", L.Id("ui.jewel.socket-holds-word", "Jewel"));
                tipTitle.text = string.Format(L.Id("ui.jewel.socket-title-linked", "{0} Socket"), jewelWord);
                body = "";
            }
            tipBody.text = body;
            int refund = Progress.NodeCost(n);
            string refundLine = refund <= 0 ? L.Id("ui.tree.rmb-refund-a-point", "RMB — refund a point.") :
                string.Format(Progress.PayWith == Progress.RespecPay.Eyes
                    ? L.Id("ui.tree.right-click-take-the-point", "Right-click: take the point back for {0} greydwarf eyes (you have {1}).")
                    : L.Id("ui.tree.rmb-refund-a-point-for", "RMB — refund a point for {0} coins (you have {1})."), refund, bound.Purse());
            bool had = model.IsHeld(n.Id);
            string lockNote = model.FootNote(n);
            // The first matching condition wins, so the order is the priority. For example, a held
            // broken node in respec mode shows "LMB — mark for refund", because respec is tested
            // before Broken. lockNote appears only for a node that is not held and cannot be
            // queued.
            tipFoot.text = pendingAdd.Contains(n.Id) && n.IsMastery && !TwoStepNode(n) && !NothingToChoose(n)
                ? L.Id("ui.tree.selected-lmb-repick", "Selected. LMB — pick another option for free, RMB removes it, \"Apply points\" confirms.")
                : pendingAdd.Contains(n.Id) ? L.Id("ui.tree.selected-lmb-or-rmb-removes", "Selected. LMB or RMB removes it, \"Apply points\" confirms.")
                : refundSel.Contains(n.Id) ? L.Id("ui.tree.marked-for-refund-lmb-or", "Marked for refund. LMB or RMB — unmark.")
                : respec ? (had ? L.Id("ui.tree.lmb-mark-for-refund", "LMB — mark for refund.") : L.Id("ui.tree.node-not-allocated", "Node not allocated."))
                : !had && lockNote != null && !CanQueue(n) ? lockNote
                : n.Broken
                    ? (had ? L.Id("ui.tree.taken-and-kept-as-a", "Taken and kept as a road: its bonuses do nothing, the point is not lost.") : L.Id("ui.tree.not-working-for-now-cannot", "Not working for now — cannot be taken."))
                : (had && switchOpt.ContainsKey(n.Id)) ? string.Format(L.Id("ui.tree.option-change-marked", "Option change marked: \"Apply changes\" pays {0}. LMB — pick another, RMB — cancel the change."), PriceShort(SwitchCostOf(n)))
                : TwoStepNode(n) && refundOpt.Contains(n.Id) ? L.Id("ui.tree.mastery-option-marked-for-refund", "Mastery option marked for refund. RMB again — the whole node.")
                : TwoStepNode(n) && pendingChoice.ContainsKey(n.Id) ? L.Id("ui.tree.mastery-option-selected", "Mastery option selected: \"Apply points\" buys it for 1 point. RMB — unselect it.")
                : TwoStepNode(n) && had && !OptBought(n.Id) ? L.Id("ui.tree.lmb-pick-mastery-option-1-point", "LMB — pick a mastery option for 1 more point.") + "  ·  " + L.Id("ui.tree.rmb-mark-for-refund", "RMB — mark for refund.")
                : TwoStepNode(n) && had ? L.Id("ui.tree.lmb-change-option-rmb-refund-option", "LMB — change the option  ·  Shift+LMB — next  ·  RMB — refund the option first, then the node.") + " " + string.Format(L.Id("ui.tree.option-change-price", "Changing the option is a respec: {0}."), PriceShort(SwitchCostOf(n)))
                : TwoStepNode(n) && CanQueue(n) ? L.Id("ui.tree.lmb-take-node-then-option", "LMB — take the node for 1 point; its mastery option is the next point.")
                : n.IsMastery && had ? L.Id("ui.tree.lmb-choose-a-mastery-shift", "LMB — choose a mastery  ·  Shift+LMB — next option.") + " " + string.Format(L.Id("ui.tree.option-change-price", "Changing the option is a respec: {0}."), PriceShort(SwitchCostOf(n)))
                : n.IsMastery && CanQueue(n) ? L.Id("ui.tree.lmb-pick-an-option-and", "LMB - pick an option and queue the node.")
                : had && IsSocket(n) && CursorHasJewel ? L.Id("ui.jewel.lmb-set-here", "LMB — set the jewel here.")
                : had && IsSocket(n) && Jewels.In(n.Id) != null ? L.Id("ui.jewel.rmb-lift", "RMB — take the jewel out onto the cursor; LMB on another socket sets it there.")
                : had && IsSocket(n) ? L.Id("ui.jewel.tab-here", "Tab — open your inventory, pick a jewel and LMB here.")
                                     + "  ·  " + L.Id("ui.tree.rmb-mark-for-refund", "RMB — mark for refund.")
                : had ? L.Id("ui.tree.allocated", "Allocated.") + " " + L.Id("ui.tree.rmb-mark-for-refund", "RMB — mark for refund.") + "  ·  " + string.Format(L.Id("ui.tree.rmb-refund-it-at-once", "{0}+RMB - refund it at once."), QuickKey)
                : CanQueue(n) ? L.Id("ui.tree.lmb-choose-for-1-point", "LMB — choose for 1 point.") + "  ·  " + string.Format(L.Id("ui.tree.lmb-take-it-at-once", "{0}+LMB - take it at once."), QuickKey)
                : PendingPointsLeft <= 0 ? L.Id("ui.tree.no-points-available", "No points available.")
                : L.Id("ui.tree.unavailable-not-connected-to-your", "Unavailable: not connected to your allocated nodes.");
            // A phantom node names its option only when the index lies inside Options. Otherwise
            // it shows the generic line. The phantom line goes first, with a blank line before the
            // old footer only if that footer is not empty.
            if (IsPhantom(n.Id)) {
                int phantomOf = PhantomChoiceOf(n.Id);
                string phantomLine = phantomOf >= 0 && n.Options != null && phantomOf < n.Options.Count
                    ? string.Format(L.Id("ui.tree.in-the-shown-build", "In the shown build: {0}."), n.Options[phantomOf].Title)
                    : L.Id("ui.tree.present-in-the-shown-build", "Present in the shown build.");
                tipFoot.text = "<color=" + TreeStyle.Hex(TreeStyle.PhantomRing) + ">" + phantomLine + "</color>"
                    + (tipFoot.text.Length > 0 ? "\n\n" + tipFoot.text : "");
            }
            // The held notice is added after the footer text.
            if (tipSticky) tipFoot.text += "\n<color=#78bcf5>" +
                L.Id("ui.tree.tooltip-held-esc-or-a", "Tooltip held. Esc or a click on the tree lets it go.") + "</color>";
            // shelfOf goes in front of everything, so the final order is shelf, phantom line,
            // footer, held notice.
            if (shelfOf.Length > 0) tipFoot.text = shelfOf + (tipFoot.text.Length > 0 ? "\n\n" + tipFoot.text : "");
            // Runes strip: only the ring that opens a place has one.
            if (tipRunes != null) {
                // Only portal nodes show the rune strip. Its letters come from the id and name
                // together, so two portals with the same name still get different strings.
                bool isPortal = n.Size == NodeSize.Portal;
                tipRunes.gameObject.SetActive(isPortal);
                if (isPortal) tipRunes.Letters = RuneLine.Spell(n.Id + "|" + n.Name, 13);
            }
            // FootRich and the wiki marks run once on the joined footer, after all its pieces are
            // in place.
            tipFoot.text = Wiki.Mark(FootRich(tipFoot.text));
            // The corruption line must be set before LayoutTooltip, which reserves space for it
            // only when it is active.
            if (tipCorrupt != null) tipCorrupt.gameObject.SetActive(!craftMode && FallenRunes.InZone(n));
            // LayoutTooltip sets the final sizeDelta before PositionTooltip is called. A sticky
            // tooltip becomes pinned here.
            tipPinned = tipSticky; LayoutTooltip(); PositionTooltip();
            // Damage panel only outside craft mode.
            if (craftMode) { if (dmgPanel != null) dmgPanel.gameObject.SetActive(false); }
            else FillDmgPanel(n);
            // Tinting comes last, after every part has its text and place.
            TintTip();
        }

        // A socketed jewel shows the same item tooltip the inventory uses.
        private bool SocketItemTip(Node n)
        {
            // Always drops any earlier socket tooltip and trail first, so a failed check still
            // leaves nothing borrowed on screen. It returns true only when the game tooltip is
            // actually shown.
            HideSocketTip();
            if (craftMode || !IsSocket(n) || !Model.IsHeld(n.Id)) return false;
            // A lifted jewel is on the cursor, so the socket falls back to the normal node
            // tooltip.
            if (Jewels.Lifted == n.Id) return false; // it is riding the cursor
            ItemDrop.ItemData jewel = Jewels.ItemOf(Jewels.GemIn(n.Id));
            var inv = InventoryGui.instance;
            // The tooltip prefab is borrowed from the inventory grid's element prefab, searching
            // inactive children too. Without an inventory or that prefab, the method returns
            // false.
            UITooltip source = inv != null && inv.m_playerGrid != null && inv.m_playerGrid.m_elementPrefab != null
                ? inv.m_playerGrid.m_elementPrefab.GetComponentInChildren<UITooltip>(true) : null;
            if (jewel == null || source == null) return false;
            // Only corrupt-magic jewels get a boost. It is written in invariant culture, so the
            // decimal mark is always ".". A zero boost leaves any earlier stored value in place.
            float boost = GemEffects.CorruptMagic(jewel) ? GemEffects.CorruptMagicBoost(Progress.Current) : 0f;
            if (boost > 0f) jewel.m_customData["pt.view.socket-boost"] = boost.ToString(CultureInfo.InvariantCulture);
            // The anchor and its UITooltip are created once under the inventory transform, then
            // reused on every later hover.
            if (socketAnchor == null) {
                var anchor = new GameObject("PT_SocketTipAnchor", typeof(RectTransform));
                anchor.transform.SetParent(inv.transform, false);
                socketAnchor = (RectTransform)anchor.transform;
                socketAnchor.sizeDelta = new Vector2(8f, 8f);
                socketTip = anchor.AddComponent<UITooltip>();
                socketTip.m_tooltipPrefab = source.m_tooltipPrefab;
            }
            socketAnchor.SetAsLastSibling();
            // The 8×8 anchor follows the pointer on each call, so the tooltip opens at the cursor.
            socketAnchor.position = ZInput.pointerPosition;
            ItemTooltip.Bind(socketTip, jewel);
            socketTip.m_topic = jewel.m_shared.m_name;
            socketTip.m_text = jewel.GetTooltip();
            // OnHoverStart creates the shared tooltip object. It is then forced active and given
            // its own canvas sorting 20 above the tree canvas, so it draws over the tree.
            socketTip.OnHoverStart(socketAnchor.gameObject);
            GameObject tip = UITooltip.m_tooltip;
            if (tip != null) {
                tip.SetActive(true);
                Canvas tipCanvas = tip.GetComponent<Canvas>();
                if (tipCanvas == null) tipCanvas = tip.AddComponent<Canvas>();
                tipCanvas.overrideSorting = true;
                tipCanvas.sortingOrder = canvas.sortingOrder + 20;
                tip.transform.position = ZInput.pointerPosition;
            }
            return true;
        }

        private void HideSocketTip()
        {
            // The shared game tooltip is hidden only if it belongs to this socket, so a tooltip
            // shown by the inventory itself stays open.
            if (socketTip != null && UITooltip.m_current == socketTip) UITooltip.HideTooltip();
            // The damage panel is hidden only when a socket trail was showing, so the normal
            // damage panel is left alone.
            if (trailSocket != null) {
                trailSocket = null;
                if (dmgPanel != null) dmgPanel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Called when hover ends. If Alt is held or the tooltip is already pinned, it becomes
        /// pinned and stays even after Alt is released. Otherwise it is hidden.
        /// </summary>
        public void ReleaseTooltip() {
            HideSocketTip();
            if (tooltip == null || !tooltip.gameObject.activeSelf) return;
            if (AltHeld || tipPinned) { tipPinned = true; return; }
            HideTooltip();
        }

        // Positions the panel title, body, option wells, blocks and footer,
        // and resizes the whole tooltip to the total height.
        private void LayoutTooltip()
        {
            // pad is the scaled side margin and w the inner width. divY is the height of the title
            // band in unscaled units.
            float pad = S(40f); float w = TipW - pad * 2f; float divY = 44.8f;
            // Title is centred on its band.
            float titleH = tipTitle.GetPreferredValues(tipTitle.text, 364.8f - S(24f), 0f).y;
            // Centres the title in its band: the top offset is 5.6 plus half the leftover height.
            // With titleH 24.8 the offset is -(5.6 + 10) = -15.6.
            Place(tipTitle.rectTransform, 240f, -(5.6f + (divY - titleH) / 2f), 364.8f - S(24f), titleH, new Vector2(0.5f, 1f));
            // When runes are shown, the text title is turned off and the runes take its band.
            bool runeTitle = tipRunes != null && tipRunes.gameObject.activeSelf && tipRunes.Letters.Length > 0;
            tipTitle.enabled = !runeTitle;
            if (runeTitle)
            {
                float runeW = 364.8f - S(40f);
                // Letter size is the width per half letter, clamped between S(16) and 92% of the
                // band. For example, runeW 320 with 20 letters gives 320 / 10 = 32, which is used
                // as is when S(16) ≤ 32 ≤ 41.216.
                tipRunes.Size = Mathf.Clamp(runeW / (tipRunes.Letters.Length * 0.5f), S(16f), divY * 0.92f);
                Place(tipRunes.rectTransform, 240f, -(5.6f + divY * 0.5f), runeW, tipRunes.Size, new Vector2(0.5f, 0.5f));
            }
            // y runs downward. Each section adds its height, and the final y becomes the tooltip
            // height.
            float y = HeadH + S(16f);
            // The tooltip header no longer shows the kind line or dividers.
            tipKind.gameObject.SetActive(false);
            tipDivL.gameObject.SetActive(false); tipDivR.gameObject.SetActive(false); tipDiamond.gameObject.SetActive(false);
            // An empty body takes no height and no gap.
            float bodyH = tipBody.text.Length > 0 ? tipBody.GetPreferredValues(tipBody.text, w, 0f).y : 0f;
            Bar(tipBody.rectTransform, -y, bodyH, pad);
            y += bodyH + (bodyH > 0f ? S(16f) : 0f);
            // Each marker sits beside the character it marks.
            tipBody.ForceMeshUpdate();
            var bodyInfo = tipBody.textInfo;
            for (int i = 0; i < tipMarkers.Count; i++) tipMarkers[i].gameObject.SetActive(false);
            // All markers are hidden first. The loop is skipped when MarkerIndent is empty and
            // stops at the first index past the last character.
            for (int k = 0; k < markerAt.Count && MarkerIndent.Length > 0; k++)
            {
                int start = markerAt[k];
                if (start >= bodyInfo.characterCount) break;
                var ch = bodyInfo.characterInfo[start];
                var img = Marker(k);
                img.gameObject.SetActive(true);
                // A marker sits S(10) right of its character's origin, at the vertical middle of
                // that character's line.
                img.rectTransform.anchoredPosition = new Vector2(ch.origin + S(10f), (ch.ascender + ch.descender) / 2f);
            }
            // LayoutCraftProgress takes the current y and returns the y after its section.
            y = LayoutCraftProgress(y, pad, w);
            // Option rows rebuild into wells.
            for (int i = 0; i < tipRows.Count; i++) tipRows[i].Item1.gameObject.SetActive(false);
            for (int i = 0; i < rowsOf.Count; i++)
            {
                var wb = Row(i);
                Image well = wb.Item1; TextMeshProUGUI opt = wb.Item2; TextMeshProUGUI detail = wb.Item3;
                well.gameObject.SetActive(true);
                var r = rowsOf[i]; string name = r.Item1; string details = r.Item2; RowPick pick = r.Item3;
                bool picked = pick == RowPick.Here;
                bool held = picked || pick == RowPick.Elsewhere;
                bool none = picked;
                bool shut = pick == RowPick.Disabled;
                bool busted = pick == RowPick.Broken || shut;
                // A row is locked on a two-step node whose base is not held: in craft mode, not
                // craft-held-and-unrefunded and not pending; otherwise, not held after pending.
                // Rows picked elsewhere are never locked. Locked rows show a padlock.
                bool locked = tipNode != null && TwoStepNode(tipNode)
                    && !(craftMode ? (CraftHeld(tipNode.Id) && !refundSel.Contains(tipNode.Id)) || pendingAdd.Contains(tipNode.Id)
                                   : HeldAfterPending(tipNode.Id))
                    && pick != RowPick.Elsewhere;
                well.sprite = UiKit.Ctl(none ? "option-selected" : "option-normal", RowBorder);
                well.color = picked ? Color.white
                    : busted ? new Color(0.55f, 0.53f, 0.52f)
                    : pick == RowPick.Elsewhere ? new Color(AttrScale, 0.64f, 0.66f) : new Color(0.82f, 0.85f, 0.86f);
                if (i < rowSelectors.Count)
                {
                    rowSelectors[i].sprite = locked ? UiKit.Padlock : UiKit.Ctl(held ? "selector-selected" : "selector-normal");
                    rowSelectors[i].rectTransform.sizeDelta = Vector2.one * S(locked ? 24 : 30);
                    rowSelectors[i].color = locked ? RowElsewhereC : pick == RowPick.Elsewhere ? RowElsewhereC : Color.white;
                }
                Button b = well.GetComponent<Button>();
                var cst = new SpriteState();
                cst.highlightedSprite = none ? well.sprite : UiKit.Ctl("option-hover", RowBorder);
                cst.pressedSprite = UiKit.Ctl("option-selected", RowBorder);
                cst.selectedSprite = well.sprite; cst.disabledSprite = well.sprite;
                b.spriteState = cst;
                // A row is clickable only if it is not broken, disabled or locked, and its node is
                // held, pending or queueable. In craft mode, rows picked elsewhere are never
                // clickable. Any non-clickable row is greyed, overriding the colour set above.
                b.interactable = !busted && !locked && tipNode != null
                    && (Model.IsHeld(tipNode.Id) || IsPending(tipNode.Id) || CanQueue(tipNode)) && (!craftMode || pick != RowPick.Elsewhere);
                if (!b.interactable) well.color = new Color(0.7f, ArrowMinScale, ArrowMinScale);
                // A detail that only repeats the name takes its place.
                if (details.Length > 0 && PlainText(details) == PlainText(name)) { name = StripColour(details); details = ""; }
                // The name itself links to the index when a page is written for it.
                if (details.Length > 0) { name = OptionTitleLink(i, name, details); details = ""; }
                // By here details is always empty, so detH is 0 and a well's height is max(70,
                // optH + 28). With optH 20 that is 70; with optH 50 it is 78.
                opt.text = name + OptionMark(pick);
                opt.color = picked ? RowTitleOnC : busted || locked || pick == RowPick.Elsewhere ? RowElsewhereC : RowTitleC;
                detail.text = Wiki.Mark(details);
                detail.color = held ? RowTextC : busted || locked ? RowElsewhereC : RowTextFreeC;
                float optW = w - S(72f) - 38f;
                float optH = opt.GetPreferredValues(name, optW, 0f).y;
                float detH = details.Length > 0 ? detail.GetPreferredValues(details, optW, 0f).y : 0f;
                float wellH = Mathf.Max(70f, 12f + optH + 4f + detH + 12f);
                Place(well.rectTransform, pad, -y, w, wellH, new Vector2(0f, 1f));
                Place(opt.rectTransform, S(72f), -12f, optW, optH, new Vector2(0f, 1f));
                Place(detail.rectTransform, S(72f), -(12f + optH + 4f), optW, detH, new Vector2(0f, 1f));
                // Wells stack with an 8-unit gap, and one extra S(4) follows the last row.
                y += wellH + 8f;
            }
            if (rowsOf.Count > 0) y += S(4f);
            // Text blocks rebuild.
            for (int i = 0; i < tipBlocks.Count; i++) tipBlocks[i].Item1.gameObject.SetActive(false);
            // Blocks reuse their own pool the same way as rows. The heading width leaves room for
            // the tab. A block's height is S(20) + headH + S(8) + textH + S(20), plus S(14) before
            // the next block.
            for (int i = 0; i < blocksOf.Count; i++)
            {
                var wb = Block(i);
                Image well = wb.Item1;
                TextMeshProUGUI head = wb.Item2;
                well.gameObject.SetActive(true);
                head.text = blocksOf[i].Item1;
                TMP_Text words = wb.Item3;
                words.text = Wiki.Mark(blocksOf[i].Item2);
                // The head leaves room for the tab; the text spans the whole well.
                float blockW = w - S(40f) - S(TabH);
                float headH = head.GetPreferredValues(head.text, blockW, 0f).y;
                float textH = words.GetPreferredValues(words.text, w - S(40f), 0f).y;
                float blockH = S(20f) + headH + S(8f) + textH + S(20f);
                Place(well.rectTransform, pad, -y, w, blockH, new Vector2(0f, 1f));
                Place(head.rectTransform, S(20f), -S(20f), blockW, headH, new Vector2(0f, 1f));
                Place(words.rectTransform, S(20f), -(S(20f) + headH + S(8f)), w - S(40f), textH, new Vector2(0f, 1f));
                y += blockH + S(14f);
            }
            // The Alt section shows only when Alt is held and there are keys. Keys take a fixed
            // S(150) column, values take the rest, and the section uses the taller of the two.
            bool extra = AltHeld && extraKeys.Length > 0;
            tipExtraRule.gameObject.SetActive(extra); tipKeys.gameObject.SetActive(extra); tipVals.gameObject.SetActive(extra);
            if (extra) {
                y += S(10f);
                Place(tipExtraRule.rectTransform, pad, -y, w, 1f, new Vector2(0f, 0.5f));
                y += S(16f);
                tipKeys.text = extraKeys; tipVals.text = extraVals;
                float kw = S(150f), vw = w - kw - S(12f);
                float kh = tipKeys.GetPreferredValues(extraKeys, kw, 0f).y;
                float vh = tipVals.GetPreferredValues(extraVals, vw, 0f).y;
                float sec = Mathf.Max(kh, vh);
                Place(tipKeys.rectTransform, pad, -y, kw, sec, new Vector2(0f, 1f));
                Place(tipVals.rectTransform, pad + kw + S(12f), -y, vw, sec, new Vector2(0f, 1f));
                y += sec + S(6f);
            }
            y += S(6f);
            Place(tipFootLine.rectTransform, pad, -y, w, 1f, new Vector2(0f, 0.5f));
            y += S(14f);
            // Footer, then the corruption line beneath it.
            float footH = tipFoot.GetPreferredValues(tipFoot.text, w, 0f).y;
            Bar(tipFoot.rectTransform, -y, footH, pad);
            y += footH + S(30f);
            // The corruption line is pulled up by S(ZoomSpeed) before it is placed, then its S(38)
            // height and an S(16) gap are added.
            if (tipCorrupt != null && tipCorrupt.gameObject.activeSelf) {
                y -= S(ZoomSpeed);
                Place(tipCorrupt.rectTransform, pad, -y, w, S(38f), new Vector2(0f, 1f));
                y += S(38f) + S(16f);
            }
            // The final y sets the panel height. The grain texture repeats every S(96) units
            // instead of stretching.
            tooltip.sizeDelta = new Vector2(TipW, y);
            if (tipGrain != null) tipGrain.uvRect = new Rect(0, 0, TipW / S(96f), y / S(96f));
            // Dress runs after all text is set, and only on the rows and blocks in use for this
            // node.
            Dress(tipBody); Dress(tipFoot); Dress(tipTitle);
            for (int i = 0; i < rowsOf.Count; i++) { Dress(tipRows[i].Item3); Dress(tipRows[i].Item2); }
            for (int i = 0; i < blocksOf.Count; i++) Dress(tipBlocks[i].Item3);
        }
        /// <summary>
        /// Anchors to the parent's top-left corner, so a negative y moves the element down. pivot
        /// sets which point of the element sits at (x, y).
        /// </summary>
        private static void Place(RectTransform rt, float x, float y, float w, float h, Vector2 pivot) {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); rt.pivot = pivot;
            rt.anchoredPosition = new Vector2(x, y); rt.sizeDelta = new Vector2(w, h);
        }
        // Panel with node effects.
        private void BuildDmgPanel() {
            // The panel is anchored bottom-left with its pivot at the top-left, and starts hidden
            // until a fill shows it.
            GameObject go = UiKit.Go("DamagePanel", root.transform);
            dmgPanel = go.GetComponent<RectTransform>();
            dmgPanel.anchorMin = dmgPanel.anchorMax = new Vector2(0f, 0f); dmgPanel.pivot = new Vector2(0f, 1f);
            dmgPanel.sizeDelta = new Vector2(S(DmgW), S(120f));
            // Tint behind the rows.
            Image sheet = UiKit.Image(go.transform, "Sheet", UiKit.White, new Color(0.019607844f, 0.03137255f, 0.043137256f, 0.82f), Image.Type.Simple);
            sheet.preserveAspect = false;
            sheet.raycastTarget = false;
            // The tint sheet fills the whole panel and takes no raycasts, so clicks pass through
            // it.
            UiKit.Stretch(sheet.gameObject, 0, 0, 0, 0);
            dmgHead = UiKit.Text(go.transform, "Head", L.Id("ui.tree.what-the-node-changes-fists", "Node effects on weapons"), 14f, TipTitleC, TextAlignmentOptions.Left, true);
            go.SetActive(false);
        }
        private DmgRowUi DmgRow(int i) {
            // Adds rows until index i exists, then returns the pooled row. Each row has an icon, a
            // name and 8 key/value text pairs, all parented to dmgPanel, so BuildDmgPanel must
            // have run first.
            while (dmgRows.Count <= i) {
                var r = new DmgRowUi { k = new TextMeshProUGUI[8], v = new TextMeshProUGUI[8] };
                r.icon = UiKit.Image(dmgPanel, "Icon", null, Color.white, Image.Type.Simple); r.icon.preserveAspect = true; r.icon.raycastTarget = false;
                r.name = UiKit.Text(dmgPanel, "Name", "", 14f, RowTitleOnC, TextAlignmentOptions.Left, true);
                for (int c = 0; c < 8; c++) { r.k[c] = UiKit.Text(dmgPanel, "K" + c, "", 12f, TipDimC, TextAlignmentOptions.Left, false); r.v[c] = UiKit.Text(dmgPanel, "V" + c, "", 12f, TipTextC, TextAlignmentOptions.Right, false); }
                dmgRows.Add(r);
            }
            return dmgRows[i];
        }
    }
}
