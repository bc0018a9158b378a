/*
 * Paints the passive tree window and decides when a full repaint is worth doing. Refresh and
 * RefreshIfChanged both lead into RefreshPass, which always updates the header, gate counter and
 * confirm bar. A full pass also recomputes link states and repaints every visible tile, and it
 * runs when PaintKey, a hash of everything that affects paint, differs from the key stored after
 * the last full pass. TooltipBody resets the shared per-tooltip fields, then passes each row
 * through Boost and ShownRow; these set the rowRechipped, rowRestated and rowRescaled flags that
 * Described reads for colouring and then clears. PickOption turns a click on an option row into a
 * queued learn, a pending choice or a marked switch, then calls Model.Changed and hides the
 * tooltip.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>The passive tree window.</summary>
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        /// <summary>Keeps the plaque readable as the view zooms.</summary>
        private void PlacePlaque()
        {
            // With no plaque there is nothing to scale or place.
            if (plaque == null) return;
            // Docking is settled first; once docked, the zoom scaling below is skipped.
            DockPlaques(classLayer != null && !craftMode);
            if (plaquesDocked) return;
            // Scale follows the square root of inverse zoom, so it changes more slowly than the
            // view: zoom 0.6 gives 1 and zoom 0.15 gives 2, clamped between PlaqueMinScale and 5.
            // The 0.001 floor keeps a zero zoom from dividing by zero.
            float s = Mathf.Clamp(Mathf.Sqrt(0.6f / Mathf.Max(0.001f, zoom)), PlaqueMinScale, 5f);
            plaque.transform.localScale = Vector3.one * s;
            // Scale keeps the sigil's centre fixed, so plain scaling pushes the name up out of the board's view.
            plaque.anchoredPosition = new Vector2(0f, PlaqueY - plaque.sizeDelta.y * 0.5f * (s - 1f));
        }

        /// <summary>The arrow chevrons grow with the tree's zoom and pulse; the start glow pulses with them.</summary>
        private void PlaceArrows()
        {
            // With no arrows there is nothing to scale or pulse.
            if (arrows.Count == 0) return;
            // Chevrons keep a roughly steady screen size: zoom 0.5 gives s 2 before the clamp to
            // ArrowMinScale..ArrowMaxScale, and the 0.01 floor guards a zero zoom.
            float s = Mathf.Clamp(1f / Mathf.Max(0.01f, zoom), ArrowMinScale, ArrowMaxScale);
            // wave runs from 0 to 1 on unscaled time, so the pulse continues while game time is
            // paused or scaled; at 3.6 rad/s one cycle takes about 1.75 s.
            float wave = (Mathf.Sin(Time.unscaledTime * 3.6f) + 1f) * 0.5f;
            // push maps wave onto -9..+9 units times s, so the bob stays in proportion to the
            // chevron's size.
            float push = (wave * 2f - 1f) * 9f * s;
            for (int i = 0; i < arrows.Count; i++)
            {
                // Each entry holds the chevron's transform, its resting position and the id of the
                // node whose glow pulses with it; the transform or the id may be null.
                var (tr, pos, id) = arrows[i];
                if (tr != null)
                {
                    tr.localScale = Vector3.one * s;
                    // The chevron rises 34 units for each unit of scale above 1, so at s 2 it sits
                    // 34 higher, and below 1 it drops.
                    tr.anchoredPosition = pos + new Vector2(0f, push + 34f * (s - 1f));
                }
                // Only a node that still has a view with a glow is tinted, and the glow's alpha
                // rises with the same wave, starting from FlashRest.
                if (id != null && views.TryGetValue(id, out var v) && v.Glow != null)
                    v.Glow.color = ClassTheme.Tint(new Color(StartGlow.r, StartGlow.g, StartGlow.b, FlashRest + PlaqueMinScale * wave));
            }
        }

        /// <summary>One line of numbers: what the tree is holding, and what the search index and the tile queue currently are.</summary>
        public string Diag() => $"tree: nodes {views.Count}, links {links.Count}, tiles {tileList.Count} (visible {CountOn()}), "
            + $"search index {Index.Count}, tile queue {toWake.Count}";

        /// <summary>
        /// Counts tiles whose On flag is set, which are the ones actually painted; it walks the
        /// whole list on every call.
        /// </summary>
        private int CountOn() { int k = 0; for (int i = 0; i < tileList.Count; i++) if (tileList[i].On) k++; return k; }

        /// <summary>Repaints the window for the current build colours.</summary>
        public void RepaintBuildColors()
        {
            // The phantom text always takes the ring colour; the eye takes it only while the diff
            // view is on, and otherwise keeps the dimmed white that RefreshPass gives it.
            if (phantomText != null) phantomText.color = TreeStyle.PhantomRing;
            if (phantomEye != null && phantomDiff) phantomEye.color = TreeStyle.PhantomRing;
            // Refresh repaints everything else, or only marks the paint stale when the window is
            // closed.
            Refresh();
        }

        /// <summary>Repaints the whole window; while it is closed or unbound, marks the paint stale instead.</summary>
        public void Refresh()
        {
            // While a batch is being applied, repaints are suppressed, so the intermediate states
            // of a batch are never drawn.
            if (applyingBatch) return;
            Jewels.ReturnLoose(bound); // a jewel drawn in another tab lands back before totals are read or the bar repaints
            // A closed or unbound window only sets paintStale, so the next RefreshIfChanged forces
            // a full pass instead of relying on the paint key.
            if (bound == null || !IsOpen) { paintStale = true; return; }
            // Refresh always forces a full pass, even when PaintKey has not changed.
            RefreshPass(full: true);
        }

        /// <summary>The whole tree's lit-state in one number — the regression test uses it to see motion happening without counting passes. Chips and link colours only; text is the refresh path's business.</summary>
        internal long TestPaintHash()
        {
            // Starts from 17 and folds each link's flags into one bit mask, then the colours of
            // every node on a visible tile.
            long h = 17;
            foreach (var k in links)
                h = Mix(h, (k.Taken ? 1 : 0) | (k.Half ? 2 : 0) | (k.Dim ? 4 : 0) | (k.Debug ? 8 : 0) | (k.Phantom ? WispsPerZone : 0) | (k.Drop ? 32 : 0) | (k.Refund ? 64 : 0));
            foreach (var t in tileList)
            {
                // Tiles that are off are skipped, so hidden tiles never affect the hash.
                if (!t.On) continue;
                foreach (var v in t.Nodes)
                {
                    // Null slots in a tile's node list are skipped.
                    if (v == null) continue;
                    if (v.Bg != null) h = Mix(h, v.Bg.color.GetHashCode());
                    if (v.Ring != null) h = Mix(h, v.Ring.color.GetHashCode());
                    if (v.Icon != null) h = Mix(h, v.Icon.color.GetHashCode());
                }
            }
            // The two header texts are mixed in last, so a change in points or level also moves
            // the hash.
            if (xpText != null) h = Mix(h, xpText.text.GetHashCode());
            if (levelText != null) h = Mix(h, levelText.text.GetHashCode());
            return h;
        }

        // a full pass only when something that paints has changed
        private void RefreshIfChanged()
        {
            // Gated the same way as Refresh, except that a closed window does nothing here instead
            // of marking the paint stale.
            if (applyingBatch) return;
            Jewels.ReturnLoose(bound);
            if (bound == null || !IsOpen) return;
            // A full pass runs when paint was marked stale, always in craft mode, or when the key
            // differs from the one stored after the last full pass; otherwise only the cheaper
            // parts of RefreshPass run.
            RefreshPass(paintStale || craftMode || PaintKey() != paintKey);
        }

        private long PaintKey()
        {
            // Starts from a fixed 64-bit constant; unchecked lets it be cast to long even though
            // it is above long.MaxValue.
            long h = unchecked((long)0xcbf29ce484222325);
            // Every input that changes what a full pass paints is folded in here; anything missing
            // from this list would leave the screen stale until some other input moves.
            h = Mix(h, buildGen);
            h = Mix(h, Building ? 1 : 0);
            h = Mix(h, craftMode ? 1 : 0); // the same sheet paints as two different trees
            h = Mix(h, respec ? 1 : 0);
            // Reference identity of the bound sheet, so binding a different sheet with the same
            // counts still changes the key.
            h = Mix(h, bound == null ? 0 : RuntimeHelpers.GetHashCode(bound));
            if (bound != null)
            {
                h = Mix(h, (long)bound.Version); // sheet content in one number
                h = Mix(h, bound.Level);
                h = Mix(h, bound.BonusPoints);
                // The counts below catch only additions and removals; a content change that keeps
                // a count the same is left to Version.
                h = Mix(h, bound.Allocated.Count);
                h = Mix(h, bound.FreeByAffix.Count);
                h = Mix(h, bound.Choices.Count);
                h = Mix(h, bound.DebugNodes.Count);
                // -1 tells a missing AreaFx or grant set apart from an empty one.
                h = Mix(h, bound.AreaFx != null && bound.AreaFx.Granted != null ? bound.AreaFx.Granted.Count : -1);
            }
            h = Mix(h, Progress.RecomputeCount);
            // Sizes of the pending queues are included, so queueing or cancelling a change
            // repaints the preview colours.
            h = Mix(h, PendingPointsLeft);
            h = Mix(h, pendingAdd.Count);
            h = Mix(h, pendingChoice.Count);
            h = Mix(h, pendingAreas.Count);
            h = Mix(h, refundSel.Count);
            h = Mix(h, refundOpt.Count);
            h = Mix(h, switchOpt.Count);
            h = Mix(h, confirmationUnrevealed.Count);
            h = Mix(h, phantom.Count);
            h = Mix(h, phantomDiff ? 1 : 0);
            // Query text and hit counts are included, so typing a search repaints the highlights.
            h = Mix(h, query.GetHashCode());
            h = Mix(h, hits.Count);
            h = Mix(h, jewelFocus ? 1 : 0);
            h = Mix(h, focusHits.Count);
            h = Mix(h, attrOpen ? 1 : 0);
            h = Mix(h, views.Count);
            h = Mix(h, links.Count);
            h = Mix(h, tileList.Count);
            h = Mix(h, Tree.Nodes.Count);
            TreePaths.Def pathChosen = TreePaths.Chosen;
            // Paths are hashed by reference identity, while Subclasses.Preview and Jewels.Lifted
            // use their own GetHashCode.
            h = Mix(h, pathChosen == null ? 0 : RuntimeHelpers.GetHashCode(pathChosen));
            h = Mix(h, TreePaths.Preview == null ? 0 : RuntimeHelpers.GetHashCode(TreePaths.Preview));
            h = Mix(h, Subclasses.Preview == null ? 0 : Subclasses.Preview.GetHashCode());
            h = Mix(h, Jewels.Lifted == null ? 0 : Jewels.Lifted.GetHashCode());
            h = Mix(h, (int)Progress.PayWith);
            // A config entry that is still null is represented by -1.
            h = Mix(h, Plugin.BuildColors != null ? (int)Plugin.BuildColors.Value : -1);
            h = Mix(h, Plugin.ColourVisionMode != null ? (int)Plugin.ColourVisionMode.Value : -1);
            h = Mix(h, Plugin.MaxLevel.Value);
            return h;
        }

        private void RefreshPass(bool full)
        {
            // The pay strip, path picker, header texts, craft header, plaque, gate counter and
            // confirm bar refresh on every pass, full or not.
            RefreshPayStrip();
            RefreshPathPicker();
            // Arrows are rebuilt on a full pass, or when they have not yet been built for
            // anything.
            if (full || arrowsFor == null) RefreshArrows(false);
            // bound is used without a null check because both callers return before this point
            // when it is null.
            levelText.text = $"{L.Id("ui.tree.level", "Level")} <color=#F4C76F>{bound.Level}</color>";
            // An XpToNext of zero or less gives an empty bar instead of a division; 30 xp out of
            // 120 fills a quarter.
            float frac = bound.XpToNext > 0 ? Mathf.Clamp01(bound.Xp / bound.XpToNext) : 0f;
            if (xpFillBar != null) xpFillBar.fillAmount = frac;

            bool capped = bound.Level >= Plugin.MaxLevel.Value;
            // A negative number of remaining points is shown as zero.
            int left = Mathf.Max(0, PendingPointsLeft);
            // The points message comes before the level cap message, so a capped character with
            // unspent points still sees the count.
            xpText.text = left > 0 ? string.Format(L.Id("ui.tree.points-to-spend", "{0} points to spend"), left) : capped ? L.Id("ui.tree.maximum-level", "Maximum level") : L.Id("ui.tree.no-points-to-spend", "No points to spend");

            CraftHeader();
            // visibleDirty is raised and attributes are refreshed only on a full pass.
            if (full) { visibleDirty = true; RefreshAttrs(); }
            RefreshPlaque();

            // Colours never move geometry, so this pass leaves views, links and tile positions alone.
            if (full)
            {
                // Link states are recomputed before tiles repaint, and only tiles with On set are
                // painted now.
                RefreshLinkStates();
                MarkTilesDirty();
                for (int i = 0; i < tileList.Count; i++) if (tileList[i].On) PaintTile(tileList[i]);
            }

            if (gateCount != null)
            {
                int gUsed = 0;
                // Counts starts as they will stand once the pending changes apply, so the counter
                // previews the queue.
                gUsed = GatesAfterPending();
                // Reaching the limit exactly already switches to the warning colour.
                bool atLimit = gUsed >= bound.GateLimit;
                gateCount.text = string.Format(L.Id("ui.tree.starts-of", "Starts: {0} of {1}"), gUsed, bound.GateLimit);
                gateCount.color = atLimit ? new Color(0.85f, HelpScale, 0.42f) : new Color(AttrScale, 0.58f, 0.5f);
            }

            if (full && phantomBar != null)
            {
                // The bar is shown only while the phantom set has entries, and its texts and seat
                // are filled only in that case.
                phantomBar.gameObject.SetActive(phantom.Count > 0);
                if (phantom.Count > 0)
                {
                    phantomText.text = PhantomTitle();
                    phantomSub.text = PhantomStats();
                    PlacePhantomSeat(PhantomSeat(paint: true));
                }
                if (phantomEye != null)
                {
                    // The icon follows the diff toggle: "eye" in the ring colour when it is on,
                    // and a half-transparent "eye-off" when it is off.
                    phantomEye.sprite = BuildsWindow.Icon(phantomDiff ? "eye" : "eye-off");
                    phantomEye.color = phantomDiff ? TreeStyle.PhantomRing : new Color(1f, 1f, 1f, 0.5f);
                }
            }

            // The confirm bar is refreshed on every pass, full or not.
            RefreshConfirmBar();
            // The key is stored only after a full pass, so RefreshIfChanged always compares
            // against what was last fully painted; a partial pass never clears paintStale.
            if (full) { paintKey = PaintKey(); paintStale = false; TestFullPasses++; }
        }

        /// <summary>The confirm bar in its own right, because purges change the queue without touching the paint key.</summary>
        private void RefreshConfirmBar()
        {
            if (confirmBar != null)
            {
                // The bar is moved to the last sibling only when it goes from hidden to shown, so
                // it draws above its siblings without being reordered on every pass.
                bool wasHidden = !confirmBar.activeSelf;
                confirmBar.SetActive(PendingChanges > 0);
                if (wasHidden && PendingChanges > 0) confirmBar.transform.SetAsLastSibling();
                var bar = confirmBar.GetComponent<RectTransform>();
                if (bar != null)
                {
                    // Always the same spot; the bar grows downward.
                    var at = new Vector2(0, HeadH);
                    // The position is written only after it drifts by more than 0.1 units (0.01
                    // squared), which avoids a needless write on every pass.
                    if ((bar.anchoredPosition - at).sqrMagnitude > 0.01f) bar.anchoredPosition = at;
                }
                if (PendingChanges > 0)
                {
                    // The price is always computed but is shown only when a money line exists.
                    int cost = PendingPrice();
                    // Each segment adds a separator only when the line already has text, so the
                    // line never starts with one; two learns and one refund read "To learn: 2  ·
                    // To refund: 1".
                    string line = pendingAdd.Count > 0 ? $"{L.Id("ui.tree.to-learn", "To learn")}: <color=#B9D393>{pendingAdd.Count}</color>" : "";
                    if (craftMode && CraftPendingAreas > 0)
                        line += (line.Length > 0 ? "  ·  " : "") + $"{L.Id("ui.craft.areas-to-open", "Areas to open")}: <color=#B9D393>{CraftPendingAreas}</color> ({CraftPendingAreas * 3} {L.Id("ui.craft.points-short", "pts")})";
                    // Option buys on held masteries are listed with the learns in green; refunds
                    // and switches are shown in red.
                    int pay = OptionBuysOnHeld();
                    if (pay > 0) line += (line.Length > 0 ? "  ·  " : "") + $"{L.Id("ui.tree.mastery-options-to-learn", "Mastery options to learn")}: <color=#B9D393>{pay}</color>";
                    if (refundOpt.Count > 0) line += (line.Length > 0 ? "  ·  " : "") + $"{L.Id("ui.tree.mastery-options-to-refund", "Mastery options to refund")}: <color=#D6947C>{refundOpt.Count}</color>";
                    if (switchOpt.Count > 0) line += (line.Length > 0 ? "  ·  " : "") + $"{L.Id("ui.tree.options-to-change", "Options to change")}: <color=#D6947C>{switchOpt.Count}</color>";
                    if (refundSel.Count > 0) line += (line.Length > 0 ? "  ·  " : "") + $"{L.Id("ui.tree.to-refund", "To refund")}: <color=#D6947C>{refundSel.Count}</color>";
                    string nest = NestPendingLine();
                    if (nest.Length > 0) line += (line.Length > 0 ? "  ·  " : "") + nest;
                    confirmText.text = line;
                    // Only refund and switch rows cost real money; a buy is bought with points the player already earned.
                    bool moneyLine = refundSel.Count > 0 || refundOpt.Count > 0 || switchOpt.Count > 0;
                    confirmCost.gameObject.SetActive(moneyLine);
                    confirmCost.text = moneyLine ? PriceLine(cost) : "";
                    // A money line moves the buttons down from -78 to -108, and the bar height
                    // (-rowOne + 70) grows from 148 to 178.
                    float rowOne = moneyLine ? -108f : -78f; // buttons sit under the lines that are actually there
                    confirmApply.GetComponent<RectTransform>().anchoredPosition = new Vector2(26f, rowOne);
                    confirmCancel.GetComponent<RectTransform>().anchoredPosition = new Vector2(-26f, rowOne);
                    confirmBar.GetComponent<RectTransform>().sizeDelta = new Vector2(560f, -rowOne + 70f);
                    // Label priority: any learn, area, option buy or nest change gives "Apply
                    // points"; failing those, switches give "Apply changes"; otherwise the label
                    // reads "Refund points".
                    confirmApply.GetComponentInChildren<TextMeshProUGUI>().text = pendingAdd.Count > 0 || pendingAreas.Count > 0 || pay > 0 || NestPendingCount > 0 ? L.Id("ui.tree.apply-points", "Apply points") : switchOpt.Count > 0 ? L.Id("ui.tree.apply-changes", "Apply changes") : L.Id("ui.tree.refund-points", "Refund points");
                }
            }
        }

        private string PriceLine(int cost)
        {
            // The purse is read again on every call.
            int purse = bound.Purse();
            // The Eyes pay mode names greydwarf eyes, and every other mode names coins.
            string res = Progress.PayWith == Progress.RespecPay.Eyes ? L.Id("ui.tree.price-greydwarf-eyes-you-have", "Price: {0} greydwarf eyes (you have {1})") : L.Id("ui.tree.price-coins-you-have", "Price: {0} coins (you have {1})");
            string s = string.Format(res, cost, purse);
            // The shortfall is added only when the price is above the purse: a price of 50 with 30
            // in hand adds "not enough: 20 short" and turns the line red, while an equal price and
            // purse counts as affordable.
            if (cost > purse) s += " · " + string.Format(L.Id("ui.tree.not-enough-short", "not enough: {0} short"), cost - purse);
            return cost <= purse ? s : $"<color=#C4614F>{s}</color>";
        }

        /// <summary>
        /// Wraps the described row in a wiki binding keyed by the first item of the stat's info.
        /// </summary>
        private string DescribedLinked(Mod m, string good)
        { return Wiki.Bind(Described(m, good), StatText.FormatInfo(m.Key).Item1); }

        /// <summary>Applies the preview boost of the node currently being hovered to one row, and records how it did.</summary>
        private Mod Boost(Mod m)
        {
            // The value is multiplied by 1 + tipBoost only when a boost exists and the row is
            // allowed for the hovered node; a tipBoost of 0.25 turns 8 into 10.
            if (tipBoost > 0f && JewelStrongMods.Allowed(tipBoostAt, m)) m.Value *= 1f + tipBoost;
            // Every row then goes through ShownRow, which sets the flags that Described reads
            // next.
            return ShownRow(tipBoostAt, m);
        }

        /// <summary>Runs the shown conversion on one row and records whether its words or its number changed.</summary>
        private Mod ShownRow(Node n, Mod m)
        {
            // The value and key are captured before conversion, so a change of words can be told
            // apart from a change of number.
            float before = m.Value;
            Stat shownKey = m.Key;
            rowRechipped = Shown(n, ref m);
            // Restated (the words changed) and rescaled (only the number changed) never hold
            // together, and rescaled needs a difference larger than float rounding.
            rowRestated = rowRechipped && (m.Key != shownKey || TreeElemental.WordsChange(m));
            rowRescaled = rowRechipped && !rowRestated && !Mathf.Approximately(before, m.Value);
            return m;
        }

        /// <summary>The same conversion as ShownRow, without recording what changed.</summary>
        private Mod Rechipped(Node n, Mod m) { Shown(n, ref m); return m; }

        /// <summary>A row as given, unconverted.</summary>
        private static Mod AsGiven(Mod m) => m;

        /// <summary>The element conversion for a row the tree paints; craft mode and class nodes keep their rows as they are.</summary>
        private bool Shown(Node n, ref Mod m) => !craftMode && n != null && !ClassTrees.IsClassNode(n)
            && TreeElemental.Show(ref m, Tree.Nodes.ContainsKey(n.Id), out _);

        /// <summary>
        /// Values use the modified colour while a preview boost is active, and plain blue
        /// otherwise.
        /// </summary>
        private string CValue => tipBoost > 0f ? CModified : "#8888FF";

        private string Described(Mod m, string good)
        {
            // A row that does not help takes CBad instead of the given colour.
            string rowColour = StatText.Helps(m) ? good : CBad;
            string head;
            // Additive stat rows of a scaling stat are described against the tooltip's stats,
            // which are computed once per tooltip, cached in tipStats and reset by TooltipBody.
            if (StatText.Scales(m.Key) && m.Kind == AffixKind.Standard && !m.More)
                head = $"<color={rowColour}>{StatText.DescribeFor(m.Key, m.Value, tipStats ??= StatsShown(tipNode, -1))}</color>";
            else if (rowRestated)
                try { head = $"<color=#8FD3FF>{StatText.DescribeHead(m, x => x)}</color>"; }
                finally { rowRechipped = false; rowRestated = false; rowRescaled = false; }
            else if (rowRechipped)
            {
                // the converted subject reads blue; a moved number takes the modified colour
                StatText.PaintSubject = (s, w) => TreeElemental.IsTarget(s) ? "<color=#8FD3FF>" + w + "</color>" : w;
                // PaintSubject is a shared hook on StatText, and the finally clears it and the
                // flags even if description throws, so the next row is not painted with this row's
                // state.
                string numColour = rowRescaled ? CModified : rowColour;
                try { head = StatText.DescribeHead(m, x => $"<color={numColour}>{x}</color>"); }
                finally { StatText.PaintSubject = null; rowRechipped = false; rowRescaled = false; }
            }
            else
                head = StatText.DescribeHead(m, x => $"<color={rowColour}>{x}</color>");
            // The tail is never coloured by the flags; the whole clause is wrapped in the body
            // blue.
            string tail = StatText.DescribeTail(m);
            return $"<color=#8888FF>{StatText.Clause(head, tail)}</color>";
        }

        /// <summary>One line of a node's own text, indented under the marker.</summary>
        private string AffixLine(Mod m) => MarkerIndent + DescribedLinked(m, CValue);

        private string TooltipBody(Node n)
        {
            // All per-tooltip state is reset first (cached stats, marker positions, blocks and
            // option rows) because Boost, Described and the row builders read these fields.
            tipStats = null;
            var sb = new System.Text.StringBuilder();
            markerAt.Clear();
            blocksOf.Clear();
            rowsOf.Clear();
            // Craft mode gets no boost; otherwise the jewel, JotunHeir and NornOracle boosts add
            // up, so 0.1 + 0.05 + 0.05 gives 0.2 and multiplies the rows by 1.2.
            tipBoost = craftMode ? 0f : Jewels.BoostOf(Progress.Current, n);
            tipBoostAt = n;
            rowRechipped = false;
            if (!craftMode) tipBoost += JotunHeir.SmallBoostOf(n);
            if (!craftMode) tipBoost += NornOracle.BoostOf(Progress.Current, n);
            // Flavour text goes in this order: the portal text, then the road note, then the gate
            // note when the portal is a Norn gate.
            if (n.Size == NodeSize.Portal)
                sb.Append("<i><color=#a6a18a>").Append(L.Id("ui.tree.a-gate-nobody-built-what", "A gate nobody built. What lies between them is not distance but memory: come to one, and the others are already waiting for you.")).Append("</color></i>\n");
            sb.Append(RavenRoadNote(n));
            if (n.Size == NodeSize.Portal && NornOracle.IsGate(n.Id))
                sb.Append("<i><color=#a6a18a>").Append(string.Format(L.Id("ui.tree.norn-gate-note", "A keystone opened as a Rune Gate by the Gatesguard: «{0}» sleeps while the gate stands. Refund the gate and the keystone returns."), NornOracle.KeystoneName(n.Id))).Append("</color></i>\n");
            if (n.IsMastery)
            {
                // Only notable masteries list their own mods; ability rows become separate blocks,
                // and every other row records a marker at the visible text length before its line.
                if (n.IsMasteryNotable)
                    foreach (var rawM in n.Mods)
                    {
                        var m = Boost(rawM); // strengthen preview applies here too
                        if (StatText.IsAbility(m.Key)) blocksOf.Add((StatText.AbilityName(m.Key), DescribedLinked(m, CValue)));
                        else { markerAt.Add(VisibleLength(sb)); sb.AppendLine(AffixLine(m)); }
                    }
                if (!string.IsNullOrEmpty(n.Extra))
                    sb.Append("<i><color=#a6a18a>" + Wiki.Bind(n.Told, n.Extra) + "</color></i>");
                // The chosen index drives each row's pick marker and the all-taken note.
                int chosenOpt = Model.ChosenFor(n);
                for (int i = 0; i < n.Options.Count; i++) rowsOf.Add(Model.OptionRow(n, i, chosenOpt));
                string note = Model.AllTakenNote(n, chosenOpt);
                if (note != null) sb.Append("<color=#a6a18a><i>" + note + "</i></color>");
                AddRavenRows(n);
            }
            else
            {
                // The gate row is added first, so it is index 0; PickOption treats index 0 as the
                // gate row whenever NornOracle offers this node.
                if (!craftMode && bound != null && NornOracle.Offered(bound, n))
                    rowsOf.Add((L.Id("ui.tree.norn-open-gate", "Open a portal"),
                        string.Format(L.Id("ui.tree.norn-open-gate-text", "One point: the keystone becomes a Rune Gate, a portal in the tree's one portal network, and its own lines sleep. Gates open: {0} of {1}."), NornOracle.Count, NornOracle.Slots(bound.Owner)),
                        GatePending(n.Id) ? RowPick.Here : RowPick.Free));
                AddRavenRows(n);
                // Ability rows are held back and added as blocks after all the plain affix lines,
                // in their original order.
                var abilityBlocks = new List<Mod>();
                foreach (var rawM in n.Mods)
                {
                    var m = Boost(rawM);
                    if (StatText.IsAbility(m.Key)) abilityBlocks.Add(m);
                    else { markerAt.Add(VisibleLength(sb)); sb.AppendLine(AffixLine(m)); }
                }
                foreach (var m in abilityBlocks) blocksOf.Add((StatText.AbilityName(m.Key), DescribedLinked(m, CValue)));
                if (!string.IsNullOrEmpty(n.Extra))
                {
                    // a keystone's note drops its own "Keystone:" prefix
                    string told = Wiki.Bind(n.Told, n.Extra);
                    // The prefix is cut only when the text starts with the localised keystone word
                    // and a colon falls within the first 24 characters; "Keystone: grants rage"
                    // becomes "Grants rage".
                    int colon = told.IndexOf(':');
                    if (colon > 0 && colon < 24 && told.StartsWith(L.Id("ui.tree.keystone", "Keystone")))
                    {
                        told = told.Substring(colon + 1).Trim();
                        if (told.Length > 0) told = char.ToUpper(told[0]) + told.Substring(1);
                    }
                    sb.Append("\n<size=15><i><color=#a6a18a>" + told + "</color></i></size>");
                }
                var seen = n.Topics;
                // extraKeys and extraVals are cleared here so that AddTail starts this tooltip's
                // tail from empty.
                extraKeys = "";
                extraVals = ""; // consumed by AddTail
                AddTail(L.Id("ui.tree.node-type", "Node type"), KindWord(n.Size));
                AddTail(craftMode ? L.Id("ui.tree.profession", "Profession") : L.Id("ui.tree.attributes", "Attributes"), Model.ShelfOf(n));
                AddTail(L.Id("ui.tree.category", "Category"), string.IsNullOrEmpty(n.DisplayCategory) ? null : TreeWords.Say(n.DisplayCategory));
                // The fixed line already shows it; don't read it twice
                var topics = string.IsNullOrEmpty(n.DisplayCategory) ? seen : seen.FindAll(t => t != n.DisplayCategory);
                AddTail(L.Id("ui.tree.tags", "Tags"), topics.Count > 0 ? string.Join("  ·  ", topics.ToArray()) : null);
                // Damage: the node's own mods plus its options'
                var dmgMods = new List<Mod>(n.Mods);
                if (n.Options != null) foreach (var o in n.Options) dmgMods.AddRange(o.Mods);
                var dmgTags = DamageTags.Of(dmgMods);
                AddTail(L.Id("ui.tree.damage", "Damage"), dmgTags.Count > 0 ? string.Join("  ·  ", dmgTags.ToArray()) : null);
                shelfOf = "";
            }
            // TrimEnd removes the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>One row of a main multiple mastery: its full effect, and a pick marker that says whether the click here would choose, would change the step you made, or names the option your chart already carries.</summary>
        private (string Title, string Body, RowPick Pick) MainOptionRow(Node n, int i, int chosen)
        {
            // Pick order: Closed wins, then the chosen index, then taken elsewhere on the bound
            // sheet, and otherwise Free.
            var o = n.Options[i];
            RowPick pick = o.Closed ? RowPick.Disabled : i == chosen ? RowPick.Here
                : bound != null && Model.OptionTaken(n, i, null) ? RowPick.Elsewhere : RowPick.Free;
            // Rows that are chosen or taken elsewhere show their values in blue; other rows use
            // the body colour.
            string good = pick == RowPick.Here || pick == RowPick.Elsewhere ? "#8888FF" : CBody;
            var body = MasteryPresentation.Body(o,
                m => DescribedLinked(ShownRow(n, m), good),
                value => $"<color=#8888FF>{value}</color>");
            string title = o.Title;
            // A wiki entry is made only for options with extra text or flag mods; its id uses the
            // option's Id, or its Name when Id is null, and its text is Told or the converted
            // mods.
            if (!string.IsNullOrEmpty(o.Extra) || o.Mods.Exists(m => StatText.IsFlag(m.Key)))
            {
                var oid = "perk:o." + (o.Id ?? o.Name);
                Wiki.Ensure(oid, o.Title, !string.IsNullOrEmpty(o.Extra) ? o.Told : StatText.DescribeAll(o.Mods.ConvertAll(m => Rechipped(n, m))));
                title = Wiki.Wrap(oid, o.Title);
            }
            // A broken option shows only the broken note, even when it is also reserved.
            if (o.Reserved && !o.Broken) body += (body.Length > 0 ? "\n" : "") + "<color=#C4614F>" + L.Id("ui.tree.reserved-option", "A reserved place in this mastery: it has no effect yet and cannot be chosen.") + "</color>";
            if (o.Broken) body += (body.Length > 0 ? "\n" : "") + "<color=#C4614F>" + L.Id("ui.tree.the-author-has-turned-this", "The author has turned this option off for now: it cannot be chosen.") + "</color>";
            return (title, body, pick);
        }

        private string OptionTitleLink(int i, string rt, string rx)
        {
            // The ability under the option's name, with its own wiki note when it has one
            string span = rx;
            // Takes the first link tag in the title's rich text, and its id is used to look up a
            // wiki term.
            var at = System.Text.RegularExpressions.Regex.Match(rt, "<link=\"([^\"]+)\">");
            var term = at.Success ? Wiki.Find(at.Groups[1].Value) : null;
            if (term != null)
            {
                var own = term.Read;
                // The ability's own text is added only when it differs from the option's line and
                // is not contained in it, comparing the tag-free forms.
                if (!string.IsNullOrEmpty(own) && PlainText(own) != PlainText(rx) && !PlainText(rx).Contains(PlainText(own))) // unless the option's line is the ability's own read already
                    span += "\n\n" + own;
            }
            // The wiki id is unique per node and row index, with "chunk" standing in when there is
            // no tooltip node.
            var wid = "opt:" + (tipNode?.Id ?? "chunk") + ":" + i;
            var plainTitle = PlainText(rt);
            Wiki.Ensure(wid, plainTitle, span);
            return Wiki.Wrap(wid, plainTitle);
        }

        /// <summary>
        /// Null or empty input gives an empty string; otherwise tagRx removes the tags.
        /// </summary>
        private static string PlainText(string rich)
            => !string.IsNullOrEmpty(rich) ? tagRx.Replace(rich, "").Trim() : "";

        private static string StripColour(string rich)
        {
            // Drops colour tags so descriptions and wiki notes are read through the same clean form.
            return System.Text.RegularExpressions.Regex.Replace(rich, "</?color[^>]*>", "").Trim();
        }

        private static int VisibleLength(System.Text.StringBuilder sb)
        {
            // Length of the text as shown, rich tags left out.
            int n = 0; bool tag = false;
            // Characters from '<' to '>' are skipped, so "<b>Hi</b>" counts 2, while a stray '>'
            // outside a tag counts as visible; the marker positions are measured in this count.
            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];
                if (c == '<') tag = true;
                else if (c == '>' && tag) tag = false;
                else if (!tag) n++;
            }
            return n;
        }

        /// <summary>
        /// Each matched button hint is wrapped whole in bold gold, including a Shift+ prefix.
        /// </summary>
        private static string FootRich(string s)
            => System.Text.RegularExpressions.Regex.Replace(s, "(Shift\\+ЛКМ|Shift\\+LMB|ЛКМ|ПКМ|LMB|RMB)", "<color=#efd18b><b>$1</b></color>");

        private void HoverOption(int idx, bool on)
        {
            // The shared craft tooltip ignores option hover.
            if (craftSharedTip) return;
            if (tipNode == null || !tipNode.IsMastery || idx < 0 || idx >= tipNode.Options.Count) return;
            // Leaving a row clears the hover only if it was the hovered one; leaving any other row
            // returns without repainting the damage panel.
            if (on) hoveredOption = idx;
            else if (hoveredOption == idx) hoveredOption = -1;
            else return;
            FillDmgPanel(tipNode);
            PlaceDmgPanel();
        }

        private void PickOption(int idx)
        {
            // Raven rows handle the click first.
            if (RavenPick(idx)) return;
            // When a gate is offered, index 0 is the gate row: the click toggles the gate and
            // closes the tooltip.
            if (tipNode != null && bound != null && !craftMode && idx == 0 && NornOracle.Offered(bound, tipNode)) // the gate row
            {
                ToggleGate(tipNode);
                HideTooltip();
                return;
            }
            if (tipNode == null || bound == null || !tipNode.IsMastery) return;
            // An option taken on another node blocks the pick.
            if (Model.OptionTaken(tipNode, idx, tipNode.Id)) return; // already chosen elsewhere; to move it, refund it there first
            if (idx >= 0 && idx < tipNode.Options.Count && tipNode.Options[idx].Closed) return; // its time has passed

            // Two-step masteries: a held and bought mastery marks a switch; otherwise the first
            // click queues the mastery itself, and a later click picks its option.
            if (TwoStepNode(tipNode))
            {
                if (Model.IsHeld(tipNode.Id) && OptBought(tipNode.Id)) MarkSwitch(tipNode, idx);
                else
                {
                    // Changing the option of a mastery whose choice is already pending needs 0
                    // points, so it still works with 0 points left.
                    int needed = pendingChoice.ContainsKey(tipNode.Id) ? 0 : 1; // picking a different option of the same pending mastery does not buy it again
                    if (!Model.IsHeld(tipNode.Id) && !IsPending(tipNode.Id))
                    {
                        // the first click queues the mastery itself
                        if (CanQueue(tipNode)) { Queue(tipNode); ShowTooltip(tipNode); }
                        return;
                    }
                    // Player.m_localPlayer may be null, and the ?. then skips the message.
                    if (PendingPointsLeft < needed)
                    {
                        ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, craftMode ? L.Id("ui.tree.option-needs-craft-point", "The mastery option takes one more craft point") : L.Id("ui.tree.option-needs-point", "The mastery option takes one more point"));
                        return;
                    }
                    // Overwrites any earlier pending choice for this node.
                    pendingChoice[tipNode.Id] = idx;
                    Sfx.Pick();
                }
            }
            else if (Model.IsHeld(tipNode.Id)) MarkSwitch(tipNode, idx); // held mastery: mark a switch
            else if (IsPending(tipNode.Id)) QueueWithChoice(tipNode, idx);
            else if (CanQueue(tipNode)) QueueWithChoice(tipNode, idx);
            else return;
            // Only the successful branches reach this point; every refusal returns earlier without
            // notifying the model.
            Model.Changed();
            HideTooltip();
        }

        internal List<(string Title, string Body)> TestOptionRows()
        {
            // the titles and bodies of the option rows currently shown
            var got = new List<(string, string)>();
            // Only active rows are reported, as the texts of their title and body labels.
            foreach (var r in tipRows)
                if (r.Item1.gameObject.activeSelf) got.Add((r.Item2.text, r.Item3.text));
            return got;
        }
    }
}
