/*
 * Rebuilds the passive tree window's visible state and builds the text of its node tooltip.
 * Refresh reads the bound progress object and writes level, experience, points, gate count, the
 * phantom bar and the confirm bar into the UI, then repaints the tiles that are on.
 * RefreshConfirmBar summarises pending learns, refunds and option switches and adds a price line.
 * TooltipBody resets and refills fields shared across the class (markerAt, blocksOf, rowsOf,
 * extraKeys, extraVals, tipBoost, tipStats), so after it runs they hold only that node's data.
 * PickOption sends a mastery choice into a switch, a pending choice or a queued learn, and the pin
 * helpers keep the tooltip open while it is sticky, or pinned with Alt held.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using Jotunn.Utils;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        public void Refresh()
        {
            // Returns before anything else while applyingBatch is set, so nothing in the UI or the
            // jewel state is touched during a batch.
            if (applyingBatch) return;
            // Runs before the bound/IsOpen check, so it is called even when the window is closed.
            Jewels.ReturnLoose(bound);
            if (bound == null || !IsOpen) return;
            RefreshPayStrip();
            RefreshPathPicker();
            RefreshArrows(false);
            ((TMP_Text)levelText).text = L.Id("ui.tree.level", "Level") + " <color=#F4C76F>" + bound.Level + "</color>";
            // A non-positive XpToNext gives 0, which avoids a division; for example Xp 30 of 120
            // fills 0.25, and any overflow is clamped to 1.
            float frac = bound.XpToNext > 0f ? Mathf.Clamp01(bound.Xp / bound.XpToNext) : 0f;
            if (xpFillBar != null) xpFillBar.fillAmount = frac;
            bool capped = bound.Level >= Plugin.MaxLevel.Value;
            // A negative pending balance is shown as zero. Unspent points take priority in the
            // label, then the level cap, then "No points to spend".
            int points = Mathf.Max(0, PendingPointsLeft);
            ((TMP_Text)xpText).text = points > 0
                ? string.Format(L.Id("ui.tree.points-to-spend", "{0} points to spend"), points)
                : capped ? L.Id("ui.tree.maximum-level", "Maximum level") : L.Id("ui.tree.no-points-to-spend", "No points to spend");
            CraftHeader();
            visibleDirty = true;
            RefreshAttrs();
            RefreshPlaque();
            RefreshLinkStates();
            MarkTilesDirty();
            // Only tiles whose On flag is set are repainted here, after every tile has been marked
            // dirty.
            for (int ci = 0; ci < tileList.Count; ci++) if (tileList[ci].On) PaintTile(tileList[ci]);
            if (gateCount != null)
            {
                int used = 0;
                used = GatesAfterPending();
                // The count includes pending changes, and the text changes colour once it reaches
                // GateLimit.
                bool full = used >= bound.GateLimit;
                ((TMP_Text)gateCount).text = string.Format(L.Id("ui.tree.starts-of", "Starts: {0} of {1}"), used, bound.GateLimit);
                ((Graphic)gateCount).color = full ? new Color(0.85f, HelpScale, 0.42f) : new Color(AttrScale, 0.58f, 0.5f);
            }
            // The bar is visible only while phantom has entries, and the eye icon and its tint
            // follow phantomDiff.
            if (phantomBar != null)
            {
                ((Component)phantomBar).gameObject.SetActive(phantom.Count > 0);
                if (phantom.Count > 0)
                {
                    ((TMP_Text)phantomText).text = PhantomTitle();
                    ((TMP_Text)phantomSub).text = PhantomStats();
                    PlacePhantomSeat(PhantomSeat(true));
                }
                if (phantomEye != null)
                {
                    phantomEye.sprite = BuildsWindow.Icon(phantomDiff ? "eye" : "eye-off");
                    ((Graphic)phantomEye).color = phantomDiff ? TreeStyle.PhantomRing : new Color(1f, 1f, 1f, 0.5f);
                }
            }
            // Runs last so the confirm bar reflects the pending state after all the other updates.
            RefreshConfirmBar();
        }
        void RefreshConfirmBar()
        {
            if (confirmBar == null) return;
            // Visibility is captured before the toggle, so the bar is moved to the last sibling
            // only on the refresh where it first appears.
            bool wasVisible = confirmBar.activeSelf;
            confirmBar.SetActive(PendingChanges > 0);
            if (!wasVisible && PendingChanges > 0) confirmBar.transform.SetAsLastSibling();
            RectTransform barT = confirmBar.GetComponent<RectTransform>();
            if (barT != null)
            {
                Vector2 want = new Vector2(0f, HeadH);
                // The position is rewritten only when it has drifted more than 0.1 units (squared
                // distance 0.01) from (0, HeadH).
                if ((barT.anchoredPosition - want).sqrMagnitude > 0.01f) barT.anchoredPosition = want;
            }
            // With nothing pending the bar is already hidden, so no summary or layout is built.
            if (PendingChanges <= 0) return;

            int cost = PendingPrice();
            // Each part is joined with " · " only when something comes before it; for example 2 to
            // learn and 1 refund gives "To learn: 2  ·  To refund: 1".
            string summary = pendingAdd.Count > 0
                ? string.Format("{0}: <color=#B9D393>{1}</color>",
                    L.Id("ui.tree.to-learn", "To learn"), pendingAdd.Count)
                : "";
            // Each craft area costs 3 points, so 2 areas show "(6 pts)".
            if (craftMode && CraftPendingAreas > 0)
                summary += (summary.Length > 0 ? "  ·  " : "") + string.Format("{0}: <color=#B9D393>{1}</color> ({2} {3})",
                    L.Id("ui.craft.areas-to-open", "Areas to open"), CraftPendingAreas, CraftPendingAreas * 3, L.Id("ui.craft.points-short", "pts"));
            int howDough = OptionBuysOnHeld();
            if (howDough > 0)
                summary += (summary.Length > 0 ? "  ·  " : "") + string.Format("{0}: <color=#B9D393>{1}</color>",
                    L.Id("ui.tree.mastery-options-to-learn", "Mastery options to learn"), howDough);
            if (refundOpt.Count > 0)
                summary += (summary.Length > 0 ? "  ·  " : "") + string.Format("{0}: <color=#D6947C>{1}</color>",
                    L.Id("ui.tree.mastery-options-to-refund", "Mastery options to refund"), refundOpt.Count);
            if (switchOpt.Count > 0)
                summary += (summary.Length > 0 ? "  ·  " : "") + string.Format("{0}: <color=#D6947C>{1}</color>",
                    L.Id("ui.tree.options-to-change", "Options to change"), switchOpt.Count);
            if (refundSel.Count > 0)
                summary += (summary.Length > 0 ? "  ·  " : "") + string.Format("{0}: <color=#D6947C>{1}</color>",
                    L.Id("ui.tree.to-refund", "To refund"), refundSel.Count);
            ((TMP_Text)confirmText).text = summary;
            // The price line appears only for refunds or option switches; learning alone shows no
            // cost.
            bool refunding = refundSel.Count > 0 || refundOpt.Count > 0 || switchOpt.Count > 0;
            ((Component)confirmCost).gameObject.SetActive(refunding);
            ((TMP_Text)confirmCost).text = refunding ? PriceLine(cost) : "";
            float extra = refunding ? 108f : 78f;   // строка цены добавляет высоту панели; кнопки держим к низу
            ((Component)confirmApply).GetComponent<RectTransform>().anchoredPosition = new Vector2(26f, -extra);
            ((Component)confirmCancel).GetComponent<RectTransform>().anchoredPosition = new Vector2(-26f, -extra);
            // The bar height follows the button offset: 108+70=178 with a price line, 78+70=148
            // without.
            confirmBar.GetComponent<RectTransform>().sizeDelta = new Vector2(560f, extra + 70f);
            ((TMP_Text)((Component)confirmApply).GetComponentInChildren<TextMeshProUGUI>()).text
                = pendingAdd.Count > 0 || pendingAreas.Count > 0 || howDough > 0
                    ? L.Id("ui.tree.apply-points", "Apply points")
                    : switchOpt.Count > 0 ? L.Id("ui.tree.apply-changes", "Apply changes")
                    : L.Id("ui.tree.refund-points", "Refund points");
        }

        string PriceLine(int cost)
        {
            int purse = bound.Purse();
            // The currency wording follows Progress.PayWith, and cost is compared against
            // bound.Purse().
            string line = string.Format(Progress.PayWith == Progress.RespecPay.Eyes
                ? L.Id("ui.tree.price-greydwarf-eyes-you-have", "Price: {0} greydwarf eyes (you have {1})")
                : L.Id("ui.tree.price-coins-you-have", "Price: {0} coins (you have {1})"), cost, purse);
            if (cost <= purse) return line;
            // When the cost exceeds the purse, the whole line turns red and the shortfall is
            // added; cost 50 with purse 30 reads "not enough: 20 short".
            return "<color=#C4614F>" + line + " · " + string.Format(L.Id("ui.tree.not-enough-short", "not enough: {0} short"), cost - purse) + "</color>";
        }

        string DescribedLinked(Mod m, string good)
        {
            string text = Described(m, good);
            // Wraps the described text in the wiki binding for the first item FormatInfo returns
            // for the mod key.
            return Wiki.Bind(text, StatText.FormatInfo(m.Key).Item1);
        }

        /// <summary>
        /// Returns the mod unchanged; option rows use it so no jewel boost is applied to them.
        /// </summary>
        static Mod AsGiven(Mod m) { return m; }

        /// <summary>
        /// Scales Value by 1+tipBoost only when a boost is active and JewelStrongMods allows it for
        /// tipBoostAt; for example 10 with a boost of 0.2 becomes 12.
        /// </summary>
        Mod Boost(Mod m) { if (tipBoost > 0f && JewelStrongMods.Allowed(tipBoostAt, m)) m.Value *= 1f + tipBoost; return m; }
        string CValue
        {
            // Boosted values take the CModified colour, otherwise the plain value colour.
            get { return tipBoost > 0f ? CModified : "#8888FF"; }
        }

        string Described(Mod m, string good)
        {
            // The value colour is the given one when StatText.Helps says the change helps,
            // otherwise CBad.
            string recolour = StatText.Helps(m.Key, m.Value) ? good : CBad;
            string head;
            // Flat, non-More scaling stats are described against the node's shown stats, which are
            // computed once per tooltip into tipStats and reused.
            if (StatText.Scales(m.Key) && m.Kind == ModKind.Flat && !m.More)
                head = "<color=" + recolour + ">" + StatText.DescribeFor(m.Key, m.Value, tipStats ?? (tipStats = StatsShown(tipNode, -1, null, null))) + "</color>";
            else
                head = StatText.DescribeHead(m, x => "<color=" + recolour + ">" + x + "</color>");
            string tail = StatText.DescribeTail(m);
            string text = StatText.Clause(head,tail);
            return "<color=#8888FF>" + text + "</color>";
        }

        string AffixLine(Mod m)
        {
            return MarkerIndent + DescribedLinked(m, CValue);
        }
        string TooltipBody(Node n)
        {
            // Cleared so the first Described call on this node computes fresh stats.
            tipStats = null;
            StringBuilder sb = new StringBuilder();
            markerAt.Clear();
            blocksOf.Clear();
            rowsOf.Clear();
            // Craft mode uses no boost; otherwise the jewel boost is added to the JotunHeir small
            // boost.
            tipBoost = craftMode ? 0f : Jewels.BoostOf(Progress.Current, n);
            tipBoostAt = n;
            if (!craftMode) tipBoost += JotunHeir.SmallBoostOf(n);
            if (n.Size == NodeSize.Portal)
            {
                sb.Append("<i><color=#a6a18a>" + L.Id("ui.tree.a-gate-nobody-built-what", "A gate nobody built. What lies between them is not distance but memory: come to one, and the others are already waiting for you.") + "</color></i>\n");
            }
            // Masteries list their own mods only when they are notables, then show the option rows
            // and the all-taken note, and return before the info rows are built.
            if (n.IsMastery)
            {
                if (n.IsMasteryNotable)
                {
                    foreach (Mod m in n.Mods)
                    {
                        Mod b = Boost(m);
                        // Ability mods become separate named blocks instead of affix lines.
                        if (StatText.IsAbility(b.Key))
                            blocksOf.Add(new ValueTuple<string, string>(StatText.AbilityName(b.Key), DescribedLinked(b, CValue)));
                        else
                        {
                            // Records the visible offset, with tags excluded, where this affix
                            // line starts, taken before the line is appended.
                            markerAt.Add(VisibleLength(sb));
                            sb.AppendLine(AffixLine(b));
                        }
                    }
                }

                if (!string.IsNullOrEmpty(n.Extra))
                    sb.Append("<i><color=#a6a18a>" + Wiki.Bind(n.Told, n.Extra) + "</color></i>");

                // The chosen option index is passed to every row, so each row can mark itself
                // against it.
                int got = Model.ChosenFor(n);
                for (int i = 0; i < n.Options.Count; i++) rowsOf.Add(Model.OptionRow(n, i, got));
                string note = Model.AllTakenNote(n, got);
                if (note != null) sb.Append("<color=#a6a18a><i>" + note + "</i></color>");

                return sb.ToString().TrimEnd();
            }
            // On other nodes ability mods are held back, so their blocks follow every affix line
            // in mod order.
            List<Mod> abilityMods = new List<Mod>();
            foreach (Mod m in n.Mods)
            {
                Mod b = Boost(m);
                if (StatText.IsAbility(b.Key)) abilityMods.Add(b);
                else { markerAt.Add(VisibleLength(sb)); sb.AppendLine(AffixLine(b)); }
            }

            foreach (Mod am in abilityMods)
                blocksOf.Add(new ValueTuple<string, string>(StatText.AbilityName(am.Key), DescribedLinked(am, CValue)));

            if (!string.IsNullOrEmpty(n.Extra))
            {
                string ex = Wiki.Bind(n.Told, n.Extra);
                int colon = ex.IndexOf(':');
                // A "Keystone:" prefix is removed only when the colon falls at index 1 to 23;
                // "Keystone: grants x" becomes "Grants x".
                if (colon > 0 && colon < 24 && ex.StartsWith(L.Id("ui.tree.keystone", "Keystone")))
                {
                    ex = ex.Substring(colon + 1).Trim();
                    if (ex.Length > 0) ex = char.ToUpper(ex[0]) + ex.Substring(1);
                }
                sb.Append("\n<size=15><i><color=#a6a18a>" + ex + "</color></i></size>");
            }
            List<string> topics = n.Topics;
            extraKeys = ""; extraVals = "";

            // Adds a key/value pair to the parallel newline-joined strings and skips empty values,
            // so a row without data never appears.
            void Row(string key, string val)
            {
                if (string.IsNullOrEmpty(val)) return;
                extraKeys += (extraKeys.Length > 0 ? "\n" : "") + key;
                extraVals += (extraVals.Length > 0 ? "\n" : "") + val;
            }

            Row(L.Id("ui.tree.node-type", "Node type"), KindWord(n.Size));
            Row(craftMode ? L.Id("ui.tree.profession", "Profession") : L.Id("ui.tree.attributes", "Attributes"), Model.ShelfOf(n));
            Row(L.Id("ui.tree.category", "Category"), string.IsNullOrEmpty(n.DisplayCategory) ? null : TreeWords.Say(n.DisplayCategory));
            // Leaves the display category out of the tags so it is not shown twice.
            List<string> tags = string.IsNullOrEmpty(n.DisplayCategory) ? topics : topics.FindAll(t => t != n.DisplayCategory);
            Row(L.Id("ui.tree.tags", "Tags"), tags.Count > 0 ? string.Join("  ·  ", tags.ToArray()) : null);
            // Damage tags are gathered from the node mods together with the mods of every option.
            List<Mod> allMods = new List<Mod>(n.Mods);
            if (n.Options != null)
            {
                foreach (NodeOption o in n.Options) allMods.AddRange(o.Mods);
            }
            List<string> damage = DamageTags.Of(allMods);
            Row(L.Id("ui.tree.damage", "Damage"), damage.Count > 0 ? string.Join("  ·  ", damage.ToArray()) : null);
            shelfOf = "";
            return sb.ToString().TrimEnd();
        }
        (string title, string body, RowPick pick) MainOptionRow(Node n, int i, int chosen)
        {
            NodeOption o = n.Options[i];
            // The state is chosen in order Closed, then Here for the chosen index, then Elsewhere
            // when the option is taken (checked only with a bound progress), else Free.
            RowPick pick = o.Closed ? RowPick.Closed
                : (i == chosen ? RowPick.Here
                : (bound != null && Model.OptionTaken(n, i, null) ? RowPick.Elsewhere : RowPick.Free));
            // Options that are taken use the value colour; free or closed ones use CBody.
            string good = (pick == RowPick.Here || pick == RowPick.Elsewhere) ? "#8888FF" : CBody;
            string body = MasteryPresentation.Body(o,
                (Mod m) => DescribedLinked(AsGiven(m), good),
                value => "<color=#8888FF>" + value + "</color>");
            string title = o.Title;
            // The title becomes a wiki link when the option has extra text or a flag mod; its
            // article is the told text, or a description of all its mods.
            if (!string.IsNullOrEmpty(o.Extra) || o.Mods.Exists(m=>StatText.IsFlag(m.Key)))
            {
                string ok = "perk:o." + (o.Id ?? o.Name);
                Wiki.Ensure(ok, o.Title, string.IsNullOrEmpty(o.Extra) ? StatText.DescribeAll(o.Mods) : o.Told);
                title = Wiki.Wrap(ok, o.Title);
            }
            // The reserved note is skipped for broken options, so at most one red note is added.
            if (o.Reserved && !o.Broken) body += (body.Length > 0 ? "\n" : "") + "<color=#C4614F>" + L.Id("ui.tree.reserved-option", "A reserved place in this mastery: it has no effect yet and cannot be chosen.") + "</color>";
            if (o.Broken) body += (body.Length > 0 ? "\n" : "") + "<color=#C4614F>" + L.Id("ui.tree.the-author-has-turned-this", "The author has turned this option off for now: it cannot be chosen.") + "</color>";
            return (title, body, pick);
        }
        string OptionTitleLink(int i, string rt, string rx)
        {
            string body = rx;
            // Takes the first link id in the title; that term's text is appended only when,
            // compared as plain text, it differs from the row text and is not contained in it.
            Wiki.Term _ot = null; Match  _m = Regex.Match(rt, "<link=\"([^\"]+)\">");
            if (_m.Success) _ot = Wiki.Find(_m.Groups[1].Value);
            if (_ot != null) { string _e = _ot.Read;
                if (!string.IsNullOrEmpty(_e) && PlainText(_e) != PlainText(rx) && !PlainText(rx).Contains(PlainText(_e))) body += "\n\n" + _e; }
            // The key is unique per node and option index, with "chunk" used when there is no tip
            // node.
            string key = "opt:" + (tipNode?.Id ?? "chunk") + ":" + i;
            string wordKey = PlainText(rt);
            Wiki.Ensure(key, wordKey, body);
            return Wiki.Wrap(key, wordKey);
        }

        /// <summary>
        /// Null or empty input gives an empty string; otherwise tags are stripped and the result
        /// trimmed.
        /// </summary>
        static string PlainText(string rich) { return string.IsNullOrEmpty(rich) ? "" : tagRx.Replace(rich, "").Trim(); }
        static string StripColour(string rich) { return Regex.Replace(rich, "</?color[^>]*>", "").Trim(); }
        /// <summary>
        /// Counts characters outside &lt;...&gt; tags; "&lt;b&gt;ab&lt;/b&gt;\n" gives 3, and a
        /// '&gt;' outside a tag still counts.
        /// </summary>
        static int VisibleLength(StringBuilder sb)
        {
            int n = 0; bool inTag = false;
            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];
                if (c == '<') { inTag = true; continue; }
                if (c == '>' && inTag) { inTag = false; continue; }
                if (!inTag) n++;
            }
            return n;
        }

        static string FootRich(string s)
        {
            // Highlights mouse-button hints in Latin and Cyrillic spellings; the Shift forms come
            // first so they match before the bare button names.
            return Regex.Replace(s, @"(Shift\+ЛКМ|Shift\+LMB|ЛКМ|ПКМ|LMB|RMB)", "<color=#efd18b><b>$1</b></color>");
        }

        void HoverOption(int idx, bool on)
        {
            if (craftSharedTip) return;
            // Out-of-range indices and non-mastery tips are ignored.
            if (tipNode == null || !tipNode.IsMastery || idx < 0 || idx >= tipNode.Options.Count) return;
            if (on) { hoveredOption = idx; }
            else if (hoveredOption == idx) hoveredOption = -1;
            else return;
            FillDmgPanel(tipNode);
            PlaceDmgPanel();
        }

        void PickOption(int idx)
        {
            if (tipNode == null || bound == null || !tipNode.IsMastery) return;
            // Rejects an option already taken by another node, and closed options.
            if (Model.OptionTaken(tipNode, idx, tipNode.Id)) return;
            if (idx >= 0 && idx < tipNode.Options.Count && tipNode.Options[idx].Closed) return;
            // Two-step nodes take one extra point for the option, charged only when no choice is
            // pending yet.
            if (TwoStepNode(tipNode))
            {
                if (Model.IsHeld(tipNode.Id) && OptBought(tipNode.Id)) MarkSwitch(tipNode, idx);
                else
                {
                    int extra = pendingChoice.ContainsKey(tipNode.Id) ? 0 : 1;
                    // A node neither held nor pending is queued first and the tooltip reshown,
                    // without recording the choice; a second click picks the option.
                    if (!Model.IsHeld(tipNode.Id) && !IsPending(tipNode.Id))
                    {
                        if (CanQueue(tipNode)) { Queue(tipNode); ShowTooltip(tipNode); }
                        return;
                    }
                    if (PendingPointsLeft < extra) { ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, craftMode ? L.Id("ui.tree.option-needs-craft-point", "The mastery option takes one more craft point") : L.Id("ui.tree.option-needs-point", "The mastery option takes one more point")); return; }
                    pendingChoice[tipNode.Id] = idx;
                    Sfx.Pick();
                }
            }
            else if (Model.IsHeld(tipNode.Id)) MarkSwitch(tipNode, idx);
            else if (IsPending(tipNode.Id)) QueueWithChoice(tipNode, idx);
            else if (CanQueue(tipNode)) QueueWithChoice(tipNode, idx);
            else return;
            // Reached only after a change was recorded; the final else branch returns before this.
            Model.Changed();
            HideTooltip();
        }

        internal List<ValueTuple<string, string>> TestOptionRows()
        {
            List<ValueTuple<string, string>> rows = new List<ValueTuple<string, string>>();
            // Only rows whose object is active are returned, as title and body text pairs.
            foreach (var row in tipRows)
            {
                if (((Component)row.Item1).gameObject.activeSelf)
                    rows.Add(new ValueTuple<string, string>(((TMP_Text)row.Item2).text, ((TMP_Text)row.Item3).text));
            }
            return rows;
        }

        internal void TestHover(string key, string nested)
        {
            // Opens the wiki tip at 55% of the screen width and 70% of its height, and can open a
            // nested child at index 0.
            ShowWikiTip(key, new Vector2(Screen.width * 0.55f, Screen.height * 0.7f));
            if (nested != null) ((Component)wikiTip).GetComponent<WikiArticleStack>()?.ShowChild(0, nested);
        }

        public void PinTooltip(Node n)
        {
            // tipSticky stays false while ShowTooltip runs and is set only afterwards, before the
            // tint is drawn.
            tipSticky = false;
            ShowTooltip(n);
            tipPinned = true;
            tipSticky = true;
            TintTip();
        }

        public void UnpinTooltip()
        {
            tipSticky = false;
        }

        public void HideTooltipIfFree()
        {
            if (tipSticky) return;
            // A sticky tip is never hidden here; otherwise it hides unless it is pinned and Alt is
            // held.
            if (!tipPinned || !AltHeld) HideTooltip();
        }

        void TintTip()
        {
            // The tip counts as pinned when sticky, or when pinned with Alt held.
            bool pinned = tipSticky || (tipPinned && AltHeld);
            SyncTipRaycast();
            for (int i = 0; i < tipEdges.Count; i++)
                if (tipEdges[i] != null) ((Graphic)tipEdges[i]).color = Color.white;
            // The pin mark is created once, lazily, and then reused with the pinned state.
            if (tipPin == null && tooltip != null) tipPin = UiKit.PinMark(tooltip, 20f, 5.6f);
            tipPin?.Invoke(pinned);
        }

        public void HoverNode(string id, bool on)
        {
            if (on) { hoverNodeId = id; return; }
            // Clears only a matching id, so a late "off" from an earlier node does not wipe a
            // newer hover.
            if (hoverNodeId == id) hoverNodeId = null;
        }
    }
}
