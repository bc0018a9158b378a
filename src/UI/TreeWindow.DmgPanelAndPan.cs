/*
 * Builds and fills a side panel that compares stats before and after a hovered tree change, places
 * that panel and the node tooltip on screen, and turns pointer input into pan and zoom values for
 * the tree content. FillDmgPanel first lets FillTrailPanel claim gem sockets. Otherwise it
 * computes a "before" and an "after" StatSet through StatsShown, hands both to Preview.Build, and
 * lays out Preview.Lines on rows taken from the dmgRows pool. PlaceDmgPanel then moves the panel
 * beside whichever tooltip is showing. StatsShown reads the shared bound, refundSel and pendingAdd
 * state, and swaps the GearEvaluator worn statics only for the length of one FinishStats call.
 * BuildDmgPanel must run first, because rows and the trail text are parented to dmgPanel.
 */
using System.Collections.Generic;
using PassiveTree.Loot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        // ---------------- weapon impact panel ----------------

        private void BuildDmgPanel()
        {
            GameObject go = UiKit.Go("DamagePanel", root.transform);
            dmgPanel = go.GetComponent<RectTransform>();
            // The two callbacks read tipPinned and tipSticky when they are called, so the panel
            // follows the tooltip's live pin state rather than a snapshot taken here.
            TipSurface.Mark(dmgPanel, () => TipTakes(), () => TipOpened());
            // Anchoring at the bottom-left with a top-left pivot makes anchoredPosition the
            // panel's top-left corner, measured from the root's bottom-left corner; PlaceDmgPanel
            // computes its coordinates in that frame.
            dmgPanel.anchorMin = dmgPanel.anchorMax = new Vector2(0, 0);
            dmgPanel.pivot = new Vector2(0, 1);
            // Every fill rewrites the height, so this value only matters before the first fill.
            dmgPanel.sizeDelta = new Vector2(S(DmgW), S(120f));
            var sheet = UiKit.Image(go.transform, "Sheet", UiKit.White, new Color(5 / 255f, 8 / 255f, 11 / 255f, 0.82f), Image.Type.Simple);
            sheet.preserveAspect = false;
            // With raycastTarget off, the backdrop is not hit by UI raycasts.
            sheet.raycastTarget = false;
            UiKit.Stretch(sheet.gameObject, 0, 0, 0, 0);
            dmgHead = UiKit.Text(go.transform, "Head", L.Id("ui.tree.what-the-node-changes-fists", "Node effects on weapons"), 14, TipTitleC, TextAlignmentOptions.Left, true);
            // The panel starts hidden and is shown only when a fill finds something to display.
            go.SetActive(false);
        }

        /// <summary>
        /// Grows the pool lazily and never shrinks it, so asking for index i creates every missing
        /// row up to i. For example, i = 2 with an empty pool creates three rows.
        /// </summary>
        private DmgRowUi DmgRow(int i)
        {
            while (dmgRows.Count <= i)
            {
                // Eight label/value slots per row; the loops below hard-code the same count of 8.
                var r = new DmgRowUi { k = new TextMeshProUGUI[8], v = new TextMeshProUGUI[8] };
                r.icon = UiKit.Image(dmgPanel, "Icon", null, Color.white, Image.Type.Simple);
                r.icon.preserveAspect = true;
                r.icon.raycastTarget = false;
                r.name = UiKit.Text(dmgPanel, "Name", "", 14, RowTitleOnC, TextAlignmentOptions.Left, true);
                for (int j = 0; j < 8; j++)
                {
                    r.k[j] = UiKit.Text(dmgPanel, "K" + j, "", 12, TipDimC, TextAlignmentOptions.Left);
                    r.v[j] = UiKit.Text(dmgPanel, "V" + j, "", 12, TipTextC, TextAlignmentOptions.Right);
                }
                dmgRows.Add(r);
            }
            return dmgRows[i];
        }

        /// <summary>What stats would be once the tree changes as chosen — allocated, with this node added or refunded,
        /// and choices shifted the way Apply would shift them. With <paramref name="worn"/>, that item counts as
        /// equipped for the calculation only.</summary>
        private StatSet StatsShown(Node extra, int option = -1, Node without = null,
            ItemDrop.ItemData worn = null)
        {
            // Situational falls back to true when there is no current progress or stat set.
            var s = new StatSet { Situational = Progress.Current?.Stats?.Situational ?? true };
            // Without a bound progress the set stays empty and FinishStats is never run.
            if (bound == null) return s;
            // One set is passed to every AddNodeStats call, so each node sees the mastery effects
            // recorded by the nodes before it; the order is allocated nodes, then pending nodes,
            // then the extra node.
            var epics = new HashSet<string>();
            foreach (string id in bound.Allocated)
            {
                // Nodes marked for refund are left out, so the preview already reflects the
                // refund.
                if (refundSel.Contains(id)) continue;
                if (!Tree.Nodes.TryGetValue(id, out Node n)) continue;
                // `without` drops one node, which gives the "before" side when a node is already
                // taken.
                if (without != null && id == without.Id) continue;
                // The hovered option replaces the stored choice only for the extra node, and only
                // when the option is 0 or more.
                AddNodeStats(s, n, extra != null && extra.Id == id && option >= 0 ? option : bound.ChoiceOf(id), epics, PreviewBoost(n));
            }
            foreach (string id in pendingAdd)
            {
                if (without != null && id == without.Id) continue;
                if (Tree.Nodes.TryGetValue(id, out Node n))
                    AddNodeStats(s, n, extra != null && extra.Id == id && option >= 0 ? option : PendingChoiceOf(id), epics, PreviewBoost(n));
            }
            // The extra node is added here only when neither the allocated nor the pending list
            // holds it, so it is not counted twice.
            if (extra != null && !bound.IsAllocated(extra.Id) && !pendingAdd.Contains(extra.Id))
            {
                int o = option >= 0 ? option : PendingChoiceOf(extra.Id);
                // A mastery with no option yet gets the first unused one, seeded with its default
                // choice.
                if (o < 0 && extra.IsMastery)
                    o = Masteries.FirstUnused(extra, bound.Allocated, bound.Choices, null, extra.DefaultChoice);
                AddNodeStats(s, extra, o, epics, PreviewBoost(extra));
            }
            if (worn == null) Progress.FinishStats(s, bound);
            else
            {
                // The previous values are saved so they can be put back afterwards. The finally
                // block restores them even if FinishStats throws, so the hypothetical item never
                // leaks into other calculations.
                var addSave = GearEvaluator.WornAdd;
                var removeSave = GearEvaluator.WornRemove;
                GearEvaluator.WornAdd = worn;
                // WornRemove takes whatever TakesOff reports for the local player when this item
                // is put on.
                GearEvaluator.WornRemove = ItemTooltip.TakesOff(Player.m_localPlayer, worn);
                try { Progress.FinishStats(s, bound); }
                finally { GearEvaluator.WornAdd = addSave; GearEvaluator.WornRemove = removeSave; }
            }
            return s;
        }

        /// <summary>The shown stats with a hand-held item counted as worn; null for anything else, for an item already
        /// equipped, or without a local player.</summary>
        private StatSet AsIfWorn(ItemDrop.ItemData it, Node extra, int option, Node without)
        {
            // Returns null when there is no item data, the item is already equipped, or there is
            // no local player, so callers get a stat set only for a real swap.
            if (it?.m_shared == null || it.m_equipped || Player.m_localPlayer == null) return null;
            if (!ItemTooltip.HandHeld(it.m_shared.m_itemType)) return null;
            return StatsShown(extra, option, without, it);
        }

        private static void AddNodeStats(StatSet s, Node n, int choice, HashSet<string> masteryEffects,
            float boost = 0f) => Progress.AddNodeStats(s, n, choice, masteryEffects, boost);

        // the boost shown on a node, cached for the current frame
        private float PreviewBoost(Node n)
        {
            // Boost is always zero in craft mode and without a node or a bound progress.
            if (n == null || craftMode || bound == null) return 0f;
            // The cache is cleared whenever the frame number changes. One fill calls StatsShown at
            // least twice, plus once per AsIfWorn item, so each node's boost is computed at most
            // once per frame.
            if (previewBoostsFrame != Time.frameCount) { previewBoosts.Clear(); previewBoostsFrame = Time.frameCount; }
            if (!previewBoosts.TryGetValue(n.Id, out float v)) previewBoosts[n.Id] = v = BoostShown(bound, n);
            return v;
        }

        /// <summary>The boost a node gets from jewels, the Jotun Heir and the Norn's oracle together.</summary>
        internal static float BoostShown(Progress pr, Node n)
            => Jewels.BoostOf(pr, n) + JotunHeir.SmallBoostOf(n) + NornOracle.BoostOf(pr, n);

        // "base → after", the shown value already includes what the node adds
        private static string Num(float v) => v.ToString(v >= 100 ? "0" : "0.0", L.Numbers);
        /// <summary>The value now and after the node — green if the node helps (less when <paramref name="less"/>).</summary>
        private static string Pair(float now, float next, bool less = false)
        {
            // Num prints whole numbers from 100 upward and one decimal below that, with the
            // separators of the game's language. For example, 123.4 prints as "123" and 12.34 as "12.3".
            string c = Num(now);
            // Changes smaller than 0.05 show only the current value, with no arrow.
            if (Mathf.Abs(next - now) < 0.05f) return $"<color=#a6a18a>{c}</color>";
            // The good/bad colour flips when `less` is set. For stamina 10 → 8 with less = true,
            // (next > now) is false, false != true is true, and so CGood is used.
            return $"<color=#a6a18a>{c}</color> <color=#8E8470>→</color> <color={(next > now != less ? CGood : CBad)}>{Num(next)}</color>";
        }

        /// <summary>Same pair with its own format, tolerance, suffix and prefix.</summary>
        private static string PairF(float now, float next, string fmt, float eps, string suffix = "", string prefix = "")
        {
            var inv = L.Numbers;
            string c = prefix + now.ToString(fmt, inv) + suffix;
            // The tolerance comes from the caller. Unlike Pair, an increase is always coloured as
            // good.
            if (Mathf.Abs(next - now) < eps) return $"<color=#a6a18a>{c}</color>";
            return $"<color=#a6a18a>{c}</color> <color=#8E8470>→</color> <color={(next > now ? CGood : CBad)}>{prefix + next.ToString(fmt, inv) + suffix}</color>";
        }

        /// <summary>Whether a difference between the two is a real change (beyond rounding of the measure) —
        /// rows that do not change stay off the panel.</summary>
        private static bool Diff(float a, float b, float eps) => Mathf.Abs(b - a) >= eps;

        /// <summary>For a gem socket with a trail gem, the panel shows what the trail grants instead of weapon rows.</summary>
        private bool FillTrailPanel(Node n)
        {
            // Only gem sockets qualify; a false result sends FillDmgPanel on to the weapon rows.
            if (n == null || bound == null || n.Size != NodeSize.Socket) return false;
            if (!GemEffects.TrailSummary(bound, n.Id, out Jewels.Gem gem, out Mod per, out Mod total, out int count)) return false;
            // The trail text is created once and then reused by later fills.
            if (trailText == null)
            {
                trailText = UiKit.Text(dmgPanel, "Trail", "", 13, TipTextC, TextAlignmentOptions.TopLeft);
                trailText.richText = true;
            }
            // Every pooled weapon row is hidden, because the trail text occupies the same panel
            // space.
            foreach (DmgRowUi r in dmgRows)
            {
                if (r.icon != null) r.icon.gameObject.SetActive(false);
                if (r.name != null) r.name.gameObject.SetActive(false);
                for (int j = 0; j < 8; j++)
                {
                    if (r.k[j] != null) r.k[j].gameObject.SetActive(false);
                    if (r.v[j] != null) r.v[j].gameObject.SetActive(false);
                }
            }
            dmgHead.text = gem.Kind.Name;
            // With allocated passives on the path, the text shows the total, the count and the
            // per-passive value. With none, it shows a warning line and the per-passive value
            // only.
            string text = count > 0
                ? L.Id("ui.tree.trail-total", "In total") + ": <color=#a5c783>" + Wiki.Mark(StatText.DescribeMod(total)) + "</color>\n"
                  + string.Format(L.Id("ui.tree.trail-nodes", "Allocated passives on the path to your start: {0}"), "<b>" + count + "</b>")
                  + "\n<color=#a6a18a>" + L.Id("ui.tree.trail-per", "Per passive") + ": " + Wiki.Mark(StatText.DescribeMod(per)) + "</color>"
                : "<color=#C4614F>" + L.Id("ui.tree.trail-none", "No allocated path from this socket to your start: grants nothing") + "</color>\n"
                  + "<color=#a6a18a>" + L.Id("ui.tree.trail-per", "Per passive") + ": " + Wiki.Mark(StatText.DescribeMod(per)) + "</color>";
            trailText.text = text;
            trailText.gameObject.SetActive(true);
            dmgPanel.gameObject.SetActive(true);
            dmgPanel.SetAsLastSibling();
            float x = 12f;
            float w = S(DmgW) - 24f;
            Place(dmgHead.rectTransform, x, -12f, w, 22f, new Vector2(0, 1));
            // The mesh is refreshed before GetPreferredValues so the measured height matches the
            // new text.
            trailText.ForceMeshUpdate();
            // The height never drops below 54, even for short text.
            float h = Mathf.Max(54f, trailText.GetPreferredValues(text, w, 0f).y);
            Place(trailText.rectTransform, x, -42f, w, h, new Vector2(0, 1));
            dmgPanel.sizeDelta = new Vector2(S(DmgW), TabH + h + 14f);
            PlaceDmgPanel();
            return true;
        }

        internal void TestDmgPanel(Node n) => FillDmgPanel(n);

        private void FillDmgPanel(Node n)
        {
            if (dmgPanel == null) return;
            // A trail socket takes priority over weapon rows.
            if (FillTrailPanel(n)) return;
            // The trail text and header are reset here because a previous trail fill changed them.
            if (trailText != null) trailText.gameObject.SetActive(false);
            if (dmgHead != null) dmgHead.text = L.Id("ui.tree.what-the-node-changes-fists", "Node effects on weapons");
            if (n == null || bound == null || !Plugin.ShowDamagePanel.Value)
            {
                dmgPanel.gameObject.SetActive(false);
                return;
            }
            // a node already taken is compared with the tree that lacks it
            bool taken = bound.IsAllocated(n.Id) && !refundSel.Contains(n.Id) || pendingAdd.Contains(n.Id);
            // The lambdas capture this local value of hoveredOption.
            int opt = hoveredOption;
            // For a taken node, "before" is the tree without it and "after" is the tree with it at
            // the hovered option. For an untaken node, "before" is the tree as it stands. The
            // callback lets Preview recompute either side with a hand-held item worn; withNode
            // selects which side.
            if (taken)
                Preview.Build(StatsShown(null, -1, n), StatsShown(n, opt),
                    (it, withNode) => withNode ? AsIfWorn(it, n, opt, null) : AsIfWorn(it, null, -1, n));
            else
                Preview.Build(StatsShown(null), StatsShown(n, opt),
                    (it, withNode) => withNode ? AsIfWorn(it, n, opt, null) : AsIfWorn(it, null, -1, null));
            // If nothing differs, the panel stays hidden rather than showing an empty header.
            if (!Preview.AnyChange)
            {
                dmgPanel.gameObject.SetActive(false);
                return;
            }
            dmgPanel.gameObject.SetActive(true);
            dmgPanel.SetAsLastSibling();
            float x = 12f;
            float w = S(DmgW) - 24f;
            // y is a running offset from the panel top, growing downward; Place receives it
            // negated.
            float y = 12f;
            Place(dmgHead.rectTransform, x, -y, w, 22f, new Vector2(0, 1));
            y += 30f;
            // All pooled rows are hidden first, because the pool can hold more rows than this fill
            // uses, and rows left over from a longer preview would otherwise stay visible.
            foreach (DmgRowUi r in dmgRows)
            {
                if (r.icon == null || r.name == null) continue;
                r.icon.gameObject.SetActive(false);
                r.name.gameObject.SetActive(false);
                for (int j = 0; j < 8; j++)
                {
                    r.k[j].gameObject.SetActive(false);
                    r.v[j].gameObject.SetActive(false);
                }
            }

            // one label/value pair in the given visible slot under the row's title
            void Cell(TextMeshProUGUI k, TextMeshProUGUI v, string label, string value, int slot)
            {
                k.gameObject.SetActive(true);
                v.gameObject.SetActive(true);
                k.text = label;
                v.text = value;
                k.fontSize = 11f;
                v.fontSize = 11f;
                k.textWrappingMode = TextWrappingModes.NoWrap;
                v.textWrappingMode = TextWrappingModes.NoWrap;
                // slot counts only the cells actually shown, so hidden stats leave no gaps. For
                // example, with y = 42 and slot 2, top is -(42 + 22 + 36) = -100.
                float top = -(y + 22f + slot * 18);
                // The label gets 52% of the width after the indent, and the value gets the
                // remaining 48%.
                Place(k.rectTransform, x + TabH, top, (w - TabH) * 0.52f, ZoomSpeed, new Vector2(0, 1));
                Place(v.rectTransform, x + TabH + (w - TabH) * 0.52f, top, (w - TabH) * 0.48f, ZoomSpeed, new Vector2(0, 1));
                // The value auto-sizes between 9 and 11 points, so a long "now → next" pair
                // shrinks to fit instead of wrapping.
                v.enableAutoSizing = true;
                v.fontSizeMin = 9f;
                v.fontSizeMax = 11f;
            }

            for (int i = 0; i < Preview.Lines.Count; i++)
            {
                Preview.Line line = Preview.Lines[i];
                DmgRowUi row = DmgRow(i);
                // Note lines show only a dimmed title and advance y by 28, with no icon or cells.
                if (line.Note)
                {
                    row.name.gameObject.SetActive(true);
                    row.name.text = line.Name;
                    row.name.color = TipDimC;
                    row.name.textWrappingMode = TextWrappingModes.NoWrap;
                    row.name.overflowMode = TextOverflowModes.Ellipsis;
                    Place(row.name.rectTransform, x, -y, w, 20f, new Vector2(0, 1));
                    y += 28f;
                    continue;
                }
                // The icon is hidden when the line has no sprite, but the sprite is assigned
                // either way.
                row.icon.gameObject.SetActive(line.Icon != null);
                row.icon.sprite = line.Icon;
                Place(row.icon.rectTransform, x, -y, CraftButtonHeight, CraftButtonHeight, new Vector2(0, 1));
                row.name.gameObject.SetActive(true);
                row.name.text = line.Name;
                row.name.color = RefinedUI.Ink;
                row.name.textWrappingMode = TextWrappingModes.NoWrap;
                row.name.overflowMode = TextOverflowModes.Ellipsis;
                Place(row.name.rectTransform, x + TabH, -y, w - TabH, 20f, new Vector2(0, 1));

                int shown = 0;
                // Custom rows fill the same eight slots in order, and at most eight are drawn.
                // They are not filtered by Diff, so unchanged custom rows still appear.
                if (line.Rows != null)
                {
                    for (int j = 0; j < 8; j++)
                    {
                        if (j >= line.Rows.Count)
                        {
                            row.k[j].gameObject.SetActive(false);
                            row.v[j].gameObject.SetActive(false);
                            continue;
                        }
                        Preview.Row pr = line.Rows[j];
                        Cell(row.k[j], row.v[j], pr.Label, PairF(pr.Now, pr.Next, pr.Fmt, pr.Eps, pr.Suffix ?? "", pr.Prefix ?? ""), shown);
                        shown++;
                    }
                }
                else
                {
                    // labels, values and changed are parallel arrays indexed by the same slot.
                    // Approx adds "≈" to the per-second rates.
                    string[] labels =
                    {
                        L.Id("ui.tree.damage-per-second", "Damage per second") + (line.Approx ? " ≈" : ""),
                        L.Id("ui.tree.average-damage-per-hit", "Average damage per hit"),
                        L.Id("ui.tree.final-damage", "Final damage"),
                        L.Id("ui.tree.attacks-per-second", "Attacks per second") + (line.Approx ? " ≈" : ""),
                        L.Id("ui.crit-base.crit-chance", "Crit chance"),
                        L.Id("ui.tree.crit-multiplier", "Crit multiplier"),
                        L.Id("ui.tree.stamina-per-hit", "Stamina cost"),
                        L.Id("ui.tree.eitr-per-hit", "Eitr cost"),
                    };
                    string[] values =
                    {
                        Pair(line.DpsNow, line.DpsNext),
                        Pair(line.AverageHitNow, line.AverageHitNext),
                        Pair(line.HitNow, line.HitNext),
                        PairF(line.ApsNow, line.ApsNext, "0.00", 0.005f),
                        PairF(line.CritNow * 100f, line.CritNext * 100f, "0.#", 0.05f, "%"),
                        PairF(line.CritMultNow * 100f, line.CritMultNext * 100f, "0", 0.5f, "%"),
                        Pair(line.StamNow, line.StamNext, true),
                        Pair(line.EitrNow, line.EitrNext, true),
                    };
                    // Only stats whose change passes the tolerance get a visible cell.
                    bool[] changed =
                    {
                        Diff(line.DpsNow, line.DpsNext, 0.05f),
                        Diff(line.AverageHitNow, line.AverageHitNext, 0.05f),
                        Diff(line.HitNow, line.HitNext, 0.05f),
                        Diff(line.ApsNow, line.ApsNext, 0.005f),
                        Diff(line.CritNow, line.CritNext, 0.0005f),
                        Diff(line.CritMultNow, line.CritMultNext, 0.005f),
                        Diff(line.StamNow, line.StamNext, 0.05f),
                        Diff(line.EitrNow, line.EitrNext, 0.05f),
                    };
                    for (int j = 0; j < 8; j++)
                    {
                        if (!changed[j])
                        {
                            row.k[j].gameObject.SetActive(false);
                            row.v[j].gameObject.SetActive(false);
                            continue;
                        }
                        Cell(row.k[j], row.v[j], labels[j], values[j], shown);
                        shown++;
                    }
                }
                // Each row takes a 22-unit title, 18 units per shown cell (at least one) and a
                // 10-unit gap. Three cells give 22 + 54 + 10 = 86.
                y += 22 + Mathf.Max(1, shown) * 18 + 10;
            }
            // The panel height is the final y plus a 6-unit bottom margin.
            dmgPanel.sizeDelta = new Vector2(S(DmgW), y + 6f);
            PlaceDmgPanel();
        }

        /// <summary>
        /// Returns a one-line summary: whether the panel is shown, with its position and size,
        /// whether the item tooltip is active, and the trail socket id.
        /// </summary>
        internal string TestSidePanel
        {
            get
            {
                if (dmgPanel == null) return "none";
                return (dmgPanel.gameObject.activeSelf ? "shown " + dmgPanel.anchoredPosition + " " + dmgPanel.sizeDelta : "hidden")
                    + ", item tooltip " + (UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeInHierarchy)
                    + ", trail socket " + (trailSocket?.Id ?? "-");
            }
        }

        /// <summary>Puts the panel beside the item tooltip for a trail socket, otherwise beside the node tooltip,
        /// kept inside the window.</summary>
        private void PlaceDmgPanel()
        {
            // Does nothing while the panel is hidden.
            if (dmgPanel == null || !dmgPanel.gameObject.activeSelf) return;
            // For a trail socket, the panel follows the item tooltip rather than the node tooltip.
            if (trailSocket != null)
            {
                RectTransform tip = UITooltip.m_tooltip != null ? UITooltip.m_tooltip.transform as RectTransform : null;
                // Uses the tooltip's "Bkg" child when one exists, otherwise the tooltip itself.
                RectTransform bkg = tip != null ? tip.Find("Bkg") as RectTransform ?? tip : null;
                // Without a visible tooltip to sit beside, the panel is hidden.
                if (bkg == null || !bkg.gameObject.activeInHierarchy)
                {
                    dmgPanel.gameObject.SetActive(false);
                    return;
                }
                var corners = new Vector3[4];
                // Unity fills the corners as bottom-left, top-left, top-right, bottom-right, so
                // [2] is the top-right corner and [0] the bottom-left.
                bkg.GetWorldCorners(corners);
                // RectTransformUtility expects a null camera for screen-space overlay canvases.
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, corners[2], cam, out Vector2 topRight);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, corners[0], cam, out Vector2 bottomLeft);
                Vector2 min = rootRect.rect.min;
                // Subtracting rect.min moves both points into the root's bottom-left-origin frame
                // used by the panel anchors.
                topRight -= min;
                bottomLeft -= min;
                Vector2 area = rootRect.rect.size;
                float px = topRight.x + S(10f);
                // If the panel would pass the right edge, keeping an 8-unit margin, it flips to
                // the left side of the tooltip.
                if (px + dmgPanel.sizeDelta.x > area.x - 8f) px = bottomLeft.x - dmgPanel.sizeDelta.x - S(10f);
                // The Max keeps the clamp range valid when the panel is wider than the window.
                px = Mathf.Clamp(px, 8f, Mathf.Max(8f, area.x - dmgPanel.sizeDelta.x - 8f));
                // py is the panel's top edge, clamped so the bottom stays at least 8 units from
                // the bottom and the top at most 8 units from the top. For area 600 and panel
                // height 200, py lies in [208, 592]. The Min handles a panel taller than the
                // window.
                float py = Mathf.Clamp(topRight.y, Mathf.Min(area.y - 8f, dmgPanel.sizeDelta.y + 8f), area.y - 8f);
                dmgPanel.anchoredPosition = new Vector2(px, py);
                return;
            }
            Vector2 size = rootRect.rect.size;
            // PositionTooltip stores the tooltip's top-left corner here, and its width must be
            // scaled by localScale.
            Vector2 at = tooltip.anchoredPosition;
            float x = at.x + tooltip.sizeDelta.x * tooltip.localScale.x + S(10f);
            if (x + dmgPanel.sizeDelta.x > size.x - 8f) x = at.x - dmgPanel.sizeDelta.x - S(10f);
            x = Mathf.Clamp(x, 8f, Mathf.Max(8f, size.x - dmgPanel.sizeDelta.x - 8f));
            float y = Mathf.Clamp(at.y, Mathf.Min(size.y - 8f, dmgPanel.sizeDelta.y + 8f), size.y - 8f);
            dmgPanel.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Also clears the pin, sticky and hover-option state, so the next hover starts fresh and
        /// the panel does not outlive its tooltip.
        /// </summary>
        public void HideTooltip()
        {
            craftSharedTip = false;
            craftTipChunk = null;
            if (tooltip != null) tooltip.gameObject.SetActive(false);
            if (dmgPanel != null) dmgPanel.gameObject.SetActive(false);
            tipPinned = false;
            tipSticky = false;
            hoveredOption = -1;
            tipNode = null;
            HideWikiTip();
            TintTip();
        }

        /// <summary>The scaled tooltip height for a given raw height and the window height; the height is
        /// float.MaxValue if the tooltip would not fit.</summary>
        internal Vector2 TestTipFit(float height)
        {
            // Temporarily applies the given height, measures the scaled height and the top
            // position, then restores the old size and reruns PositionTooltip so the visible
            // tooltip is unchanged. float.MaxValue marks a bottom edge that would fall below zero.
            if (tooltip == null || rootRect == null) return Vector2.zero;
            Vector2 size = tooltip.sizeDelta;
            tooltip.sizeDelta = new Vector2(size.x, height);
            PositionTooltip();
            var fit = new Vector2(tooltip.sizeDelta.y * tooltip.localScale.y, rootRect.rect.size.y);
            float top = tooltip.anchoredPosition.y;
            tooltip.sizeDelta = size;
            PositionTooltip();
            return top - fit.x >= 0f ? fit : new Vector2(float.MaxValue, fit.y);
        }

        // beside the cursor, shrunk to fit the window's height
        private void PositionTooltip()
        {
            // A null camera matches a screen-space overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, Input.mousePosition, null, out Vector2 mouse);
            Vector2 area = rootRect.rect.size;
            // The tooltip shrinks to fit the window height less 16 units and is never enlarged;
            // Max(1) guards against dividing by zero. For a 1000-unit tooltip in an 800-unit
            // window, scale is 784 / 1000 = 0.784.
            float scale = Mathf.Min(1f, (area.y - 16f) / Mathf.Max(1f, tooltip.sizeDelta.y));
            // The scale is written only when it changes.
            if (!Mathf.Approximately(tooltip.localScale.x, scale)) tooltip.localScale = new Vector3(scale, scale, 1f);
            float w = tooltip.sizeDelta.x * scale;
            float h = tooltip.sizeDelta.y * scale;
            Vector2 at = mouse - rootRect.rect.min;
            // Passes the preferred spot (right of and below the cursor, offset by 24), a 24-unit
            // area around the cursor, and the window less an 8-unit margin.
            Rect r = TipSurface.Clear(new Rect(at.x + 24f, at.y - 24f - h, w, h), TipSurface.Around(at, 24f),
                new Rect(8f, 8f, area.x - 16f, area.y - 16f), 0f);
            // Stores the top-left corner, which PlaceDmgPanel reads back.
            tooltip.anchoredPosition = new Vector2(r.x, r.yMax);
        }

        private bool TipTakes() => tipPinned || tipSticky;

        private bool TipOpened() => tipSticky;

        // ---------------- pan and zoom ----------------

        /// <summary>The distance of the farthest node from the centre.</summary>
        private float Reach
        {
            get
            {
                // The result is cached after the first non-zero computation. An empty tree keeps
                // the cache at zero, so it rescans each time and returns the floor of 1.
                if (reachCache <= 0f)
                    foreach (Node n in Tree.Nodes.Values)
                        reachCache = Mathf.Max(reachCache, n.Pos.magnitude);
                return Mathf.Max(1f, reachCache);
            }
        }

        private void ClampPan()
        {
            // The pan limit grows with zoom and adds 120 units of slack. With Reach 2000 and zoom
            // 0.5, the limit is ±1120.
            float limit = Reach * zoom + 120f;
            Vector2 p = content.anchoredPosition;
            content.anchoredPosition = new Vector2(Mathf.Clamp(p.x, -limit, limit), Mathf.Clamp(p.y, -limit, limit));
        }

        public void LookAt(Vector2 treePos, float z)
        {
            flying = false;
            zooming = false;
            // Setting zoom and zoomTarget together and clearing flying and zooming means no
            // running animation moves the view afterwards.
            zoom = zoomTarget = z;
            content.localScale = Vector3.one * z;
            // The tree point is negated and scaled so it lands where the tree origin sits at zero
            // pan.
            content.anchoredPosition = -treePos * z;
            ClampPan();
            // Marks visibility culling for recomputation after the view moves.
            cullDirty = true;
        }

        public Sprite FrameSpriteOf(string id)
        {
            if (!views.TryGetValue(id, out NodeView view) || view.Ring == null) return null;
            return view.Ring.sprite;
        }

        public void Pan(Vector2 delta)
        {
            flying = false;
            // Dividing by the canvas scale factor turns a screen-pixel delta into canvas units.
            content.anchoredPosition += delta / canvas.scaleFactor;
            ClampPan();
            cullDirty = true;
        }

        private float MinZoom
        {
            get
            {
                // Falls back to a height of 900 when the viewport is missing or collapsed.
                float height = viewportRect != null && viewportRect.rect.height > 1f ? viewportRect.rect.height : 900f;
                // The lowest zoom fits the tree's diameter, twice Reach, into the viewport height
                // times TreeOverflow, kept between 0.02 and MaxZoom.
                return Mathf.Clamp(height * TreeOverflow / (2f * Reach), 0.02f, MaxZoom);
            }
        }

        public void Zoom(float rawDelta)
        {
            // Zero deltas are ignored, and only the first real delta is logged.
            if (Mathf.Approximately(rawDelta, 0f)) return;
            if (!loggedScroll)
            {
                loggedScroll = true;
                Plugin.Log?.LogInfo(string.Format("Tree zoom: raw scroll delta {0:0.###}", rawDelta));
            }
            // wheel notches come as 120, as 1 or as fractions, depending on the device
            float steps = Mathf.Abs(rawDelta) >= 40f ? rawDelta / 120f
                : Mathf.Abs(rawDelta) >= 0.4f ? rawDelta
                : Mathf.Sign(rawDelta);
            // The user speed setting is limited to 0.25–4 and defaults to 1 without a config
            // entry.
            steps *= Mathf.Clamp(Plugin.ZoomSpeed != null ? Plugin.ZoomSpeed.Value : 1f, 0.25f, 4f);
            // Steps are capped at ±5 before ZoomStep is raised to that power.
            ZoomBy(Mathf.Pow(ZoomStep, Mathf.Clamp(steps, -5f, 5f)));
        }

        public void ZoomBy(float factor)
        {
            flying = false;
            // While a zoom is running, the factor compounds on zoomTarget, so quick notches add up
            // instead of restarting from the current zoom.
            float target = Mathf.Clamp((zooming ? zoomTarget : zoom) * factor, MinZoom, MaxZoom);
            // No change and no running zoom means there is nothing to do.
            if (Mathf.Approximately(target, zoom) && !zooming) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewportRect, Input.mousePosition, null, out Vector2 at))
                at = Vector2.zero;
            zoomAt = at;
            // zoomPivot is the tree-space point under the cursor at the current zoom, recorded
            // with zoomAt so that point can be held under the cursor while zooming.
            zoomPivot = (at - content.anchoredPosition) / zoom;
            zoomTarget = target;
            // Only the target is set here; zoom and scale are not changed in this method.
            zooming = true;
        }
    }
}
