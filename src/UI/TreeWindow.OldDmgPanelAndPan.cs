/*
 * Builds the side panel that shows how a hovered passive changes weapon numbers, and places the
 * tree's tooltips, pans and zooms the tree view. StatsShown assembles a StatSet from allocated
 * nodes (minus those marked for refund) plus pending picks. FillDmgPanel hands a before set and an
 * after set from it to Preview.Build, then lays the resulting lines out into the reusable rows of
 * dmgRows; socket nodes take the FillTrailPanel path instead. PlaceDmgPanel positions by the
 * panel's sizeDelta, so it runs only after the size is set. Zoom and ZoomBy only set a target, and
 * TickZoom eases toward it each frame; like Pan and FitToScreen, it marks cullDirty.
 */
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using PassiveTree.Loot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        /// <summary>The tree's stats as the card shows them: allocated minus refunds plus pending
        /// picks, with <paramref name="extra"/> added and <paramref name="without"/> left out,
        /// optionally as if <paramref name="worn"/> were equipped.</summary>
        private StatSet StatsShown(Node extra, int option = -1, Node without = null, ItemDrop.ItemData worn = null)
        {
            // Situational falls back to true when there is no current progress or stat set.
            StatSet s = new StatSet { Situational = Progress.Current?.Stats?.Situational ?? true };
            // With no bound progress the empty set is returned as is, without FinishStats.
            if (bound == null) return s;
            // One set is passed to every AddNodeStats call of this build, so all nodes of one
            // StatSet share it.
            HashSet<string> effects = new HashSet<string>();
            foreach (string id in bound.Allocated)
            {
                // Nodes marked for refund and ids missing from Tree.Nodes add nothing.
                if (refundSel.Contains(id) || !Tree.Nodes.TryGetValue(id, out Node n)) continue;
                if (without != null && id == without.Id) continue;
                // An explicit option (0 or more) overrides the stored choice only for the extra
                // node; every other node keeps bound.ChoiceOf.
                AddNodeStats(s, n, extra != null && extra.Id == id && option >= 0 ? option : bound.ChoiceOf(id), effects, PreviewBoost(n));
            }
            // Pending picks follow the allocated ones, with their choice from PendingChoiceOf.
            foreach (string id in pendingAdd)
            {
                if (without != null && id == without.Id) continue;
                if (Tree.Nodes.TryGetValue(id, out Node n))
                    AddNodeStats(s, n, extra != null && extra.Id == id && option >= 0 ? option : PendingChoiceOf(id), effects, PreviewBoost(n));
            }
            // The extra node is added only when neither loop covered it. An allocated extra that
            // is marked for refund is counted by neither.
            if (extra != null && !bound.IsAllocated(extra.Id) && !pendingAdd.Contains(extra.Id))
            {
                int o = option >= 0 ? option : PendingChoiceOf(extra.Id);
                // Without an option or a pending choice, a mastery falls back to
                // Masteries.FirstUnused seeded with its DefaultChoice. Other nodes keep the
                // negative choice.
                if (o < 0 && extra.IsMastery)
                    o = Masteries.FirstUnused(extra, bound.Allocated, bound.Choices, null, extra.DefaultChoice);
                AddNodeStats(s, extra, o, effects, PreviewBoost(extra));
            }

            if (worn == null)
            {
                Progress.FinishStats(s, bound);
                return s;
            }

            // GearEvaluator's worn overrides are static, so the previous values are saved and
            // restored rather than cleared.
            var prevWornAdd = GearEvaluator.WornAdd;
            var prevWornRemove = GearEvaluator.WornRemove;
            GearEvaluator.WornAdd = worn;
            // The removed item is whatever ItemTooltip.TakesOff reports for the local player when
            // this item goes on.
            GearEvaluator.WornRemove = ItemTooltip.TakesOff(Player.m_localPlayer, worn);
            // The finally block restores the overrides even if FinishStats throws, so later stat
            // builds are not skewed by this preview.
            try { Progress.FinishStats(s, bound); }
            finally { GearEvaluator.WornAdd = prevWornAdd; GearEvaluator.WornRemove = prevWornRemove; }
            return s;
        }

        /// <summary>Stats as if this unequipped hand-held item were equipped; null for anything
        /// else, so only weapons and shields widen the preview.</summary>
        private StatSet AsIfWorn(ItemDrop.ItemData it, Node extra, int option, Node without)
            => it?.m_shared != null && !it.m_equipped
                && Player.m_localPlayer != null
                && ItemTooltip.HandHeld(it.m_shared.m_itemType)
                    ? StatsShown(extra, option, without, it)
                    : null;

        /// <summary>
        /// Forwards to Progress.AddNodeStats, always passing false as the last argument.
        /// </summary>
        private static void AddNodeStats(StatSet s, Node n, int choice, HashSet<string> masteryEffects, float boost = 0f)
        {
            Progress.AddNodeStats(s, n, choice, masteryEffects, boost, false);
        }

        /// <summary>The node's boost for the preview, cached per frame; none in craft mode.</summary>
        private float PreviewBoost(Node n)
        {
            // No boost in craft mode, for a null node, or without bound progress.
            if (n == null || craftMode || bound == null) return 0f;
            int f = Time.frameCount;
            // The cache lives for one frame. FillDmgPanel calls StatsShown several times per
            // hover, directly and through the worn-item callbacks, so each node's boost is
            // computed once per frame.
            if (previewBoostsFrame != f)
            {
                previewBoosts.Clear();
                previewBoostsFrame = f;
            }
            if (!previewBoosts.TryGetValue(n.Id, out float boost))
                previewBoosts[n.Id] = boost = BoostShown(bound, n);
            return boost;
        }

        /// <summary>Jewel trail boost plus the Jötun Heir small boost: the flat boosts a node gets on the tree.</summary>
        internal static float BoostShown(Progress pr, Node n) => Jewels.BoostOf(pr, n) + JotunHeir.SmallBoostOf(n);

        /// <summary>One decimal below a hundred, whole numbers from there.</summary>
        private static string Num(float v) => v.ToString(v >= 100f ? "0" : "0.0", L.Numbers);

        /// <summary>
        /// Formats a before/after value, or only the current value when the change is under 0.05.
        /// With less set, a drop is the good direction.
        /// </summary>
        private static string Pair(float now, float next, bool less = false)
        {
            string cur = Num(now);
            if (Mathf.Abs(next - now) < 0.05f) return "<color=#a6a18a>" + cur + "</color>";
            // Example with less set, for a stamina cost going from 10 to 8: next > now is false,
            // and false != true gives true, so the new value takes CGood.
            string color = next > now != less ? CGood : CBad;
            return "<color=#a6a18a>" + cur + "</color> <color=#8E8470>→</color> <color=" + color + ">" + Num(next) + "</color>";
        }

        /// <summary>Same, with its own format and unit: "0.05s".</summary>
        private static string PairF(float now, float next, string fmt, float eps, string suffix = "", string prefix = "")
        {
            // Unlike Pair, there is no flip here: a rise always takes CGood. The format and
            // threshold come from the caller.
            CultureInfo ci = L.Numbers;
            string cur = prefix + now.ToString(fmt, ci) + suffix;
            if (Mathf.Abs(next - now) < eps) return "<color=#a6a18a>" + cur + "</color>";
            string color = next > now ? CGood : CBad;
            return "<color=#a6a18a>" + cur + "</color> <color=#8E8470>→</color> <color=" + color + ">" + prefix + next.ToString(fmt, ci) + suffix + "</color>";
        }

        /// <summary>A difference below a display tick is no number to report: "9.968 analogous
        /// to 10.000" is rounding noise, not a finding.</summary>
        private static bool Diff(float a, float b, float eps) => Mathf.Abs(b - a) >= eps;

        /// <summary>A socket shows its trail instead: the total over the allocated path to your
        /// start and the per-passive amount, or that it grants nothing without such a path.</summary>
        private bool FillTrailPanel(Node n)
        {
            // Only sockets get a trail panel. Returning false lets FillDmgPanel fall through to
            // the weapon preview.
            if (n == null || bound == null || n.Size != NodeSize.Socket) return false;
            // When TrailSummary has no result, the socket also falls through to the weapon
            // preview.
            if (!GemEffects.TrailSummary(bound, n.Id, out var gem, out var send, out var total, out var allocated)) return false;
            // The trail text is created once, under dmgPanel, and reused on later socket hovers.
            if (trailText == null)
            {
                trailText = UiKit.Text(dmgPanel, "Trail", "", 13f, TipTextC, TextAlignmentOptions.TopLeft, false);
                trailText.richText = true;
            }
            // Every weapon row's icon, name and all eight label/value pairs are hidden, each after
            // its own null check, so only the trail text shows.
            foreach (var h in dmgRows)
            {
                if (h.icon != null) h.icon.gameObject.SetActive(false);
                if (h.name != null) h.name.gameObject.SetActive(false);
                for (int k = 0; k < 8; k++)
                {
                    if (h.k[k] != null) h.k[k].gameObject.SetActive(false);
                    if (h.v[k] != null) h.v[k].gameObject.SetActive(false);
                }
            }
            dmgHead.text = gem.Kind.Name;
            // With allocated passives on the path, the text shows the total, their count and the
            // per-passive amount. Otherwise it shows a warning and the per-passive amount.
            trailText.text = allocated > 0
                ? L.Id("ui.tree.trail-total", "In total") + ": " +
                  "<color=#a5c783>" + Wiki.Mark(StatText.DescribeMod(total)) + "</color>\n" +
                  string.Format(L.Id("ui.tree.trail-nodes", "Allocated passives on the path to your start: {0}"), "<b>" + allocated + "</b>") + "\n" +
                  "<color=#a6a18a>" + L.Id("ui.tree.trail-per", "Per passive") + ": " + Wiki.Mark(StatText.DescribeMod(send)) + "</color>"
                : "<color=#C4614F>" + L.Id("ui.tree.trail-none", "No allocated path from this socket to your start: grants nothing") + "</color>\n" +
                  "<color=#a6a18a>" + L.Id("ui.tree.trail-per", "Per passive") + ": " + Wiki.Mark(StatText.DescribeMod(send)) + "</color>";
            trailText.gameObject.SetActive(true);
            dmgPanel.gameObject.SetActive(true);
            dmgPanel.SetAsLastSibling();
            float px = 12f;
            float pw = S(DmgW) - 24f;
            Place(dmgHead.rectTransform, px, -12f, pw, 22f, new Vector2(0f, 1f));
            trailText.ForceMeshUpdate();
            // The height is measured from the text wrapped at the panel width, with a floor of 54.
            float th = Mathf.Max(54f, trailText.GetPreferredValues(trailText.text, pw, 0f).y);
            Place(trailText.rectTransform, px, -42f, pw, th, new Vector2(0f, 1f));
            // Panel height is TabH plus the text height plus 14.
            dmgPanel.sizeDelta = new Vector2(S(DmgW), TabH + th + 14f);
            // Placement comes after sizing because PlaceDmgPanel positions by sizeDelta.
            PlaceDmgPanel();
            return true;
        }

        /// <summary>Build/test hook: rebuild the side panel as if hovering this node.</summary>
        internal void TestDmgPanel(Node n) => FillDmgPanel(n);

        /// <summary>
        /// Rebuilds the side panel for node n. Sockets go to the trail panel first, and every other
        /// case either hides the panel or lays out the preview lines.
        /// </summary>
        private void FillDmgPanel(Node n)
        {
            if (dmgPanel == null) return;
            if (FillTrailPanel(n)) return;
            // This clears the trail text and header that a previous socket hover may have left
            // behind.
            if (trailText != null) trailText.gameObject.SetActive(false);
            if (dmgHead != null) dmgHead.text = L.Id("ui.tree.what-the-node-changes-fists", "Node effects on weapons");
            // The panel stays hidden when the ShowDamagePanel setting is off.
            if (n == null || bound == null || !Plugin.ShowDamagePanel.Value) { dmgPanel.gameObject.SetActive(false); return; }
            // && binds tighter than ||, so a node counts as picked when it is allocated and not
            // marked for refund, or when it is pending.
            bool pick = bound.IsAllocated(n.Id) && !refundSel.Contains(n.Id) || pendingAdd.Contains(n.Id);

            // Before and after: a picked node is weighed against the tree without it, a free
            // one against the tree as it stands.
            int opt = hoveredOption;
            // The callback gives worn-item variants: on asks for the after state, which includes n
            // with opt. Otherwise it asks for the before state, which for a picked node leaves n
            // out.
            if (pick)
                Preview.Build(StatsShown(null, -1, n), StatsShown(n, opt),
                    (it, on) => on ? AsIfWorn(it, n, opt, null) : AsIfWorn(it, null, -1, n));
            else
                Preview.Build(StatsShown(null, -1), StatsShown(n, opt),
                    (it, on) => on ? AsIfWorn(it, n, opt, null) : AsIfWorn(it, null, -1, null));
            // If nothing changes for any weapon, the panel is hidden instead of showing an empty
            // card.
            if (!Preview.AnyChange) { dmgPanel.gameObject.SetActive(false); return; }

            dmgPanel.gameObject.SetActive(true);
            dmgPanel.SetAsLastSibling();
            // y runs downward from the panel's top edge and is passed negated to Place, because
            // the rects are anchored at the top-left.
            float px = 12f, pw = S(DmgW) - 24f, y = 12f;
            Place(dmgHead.rectTransform, px, -y, pw, 22f, new Vector2(0f, 1f));
            y += 30f;

            // Hide every row; the lines of this preview turn theirs back on.
            foreach (var pre in dmgRows)
            {
                // Rows whose icon or name is null are skipped entirely.
                if (pre.icon == null || pre.name == null) continue;
                pre.icon.gameObject.SetActive(false);
                pre.name.gameObject.SetActive(false);
                for (int k = 0; k < 8; k++) { pre.k[k].gameObject.SetActive(false); pre.v[k].gameObject.SetActive(false); }
            }
            for (int i = 0; i < Preview.Lines.Count; i++)
            {
                var l = Preview.Lines[i];
                var row = DmgRow(i);
                // A note line takes 28 units of height and no stat rows.
                if (l.Note)
                {
                    // A note spans the whole width, without icon or numbers.
                    row.name.gameObject.SetActive(true);
                    row.name.text = l.Name;
                    row.name.color = TipDimC;
                    row.name.textWrappingMode = TextWrappingModes.NoWrap;
                    row.name.overflowMode = TextOverflowModes.Ellipsis;
                    Place(row.name.rectTransform, px, -y, pw, 20f, new Vector2(0f, 1f));
                    y += 28f;
                    continue;
                }

                // The icon is shown only when the line has a sprite, but its slot is laid out
                // either way, so names stay aligned.
                row.icon.gameObject.SetActive(l.Icon != null);
                row.icon.sprite = l.Icon;
                Place(row.icon.rectTransform, px, -y, CraftButtonHeight, CraftButtonHeight, new Vector2(0f, 1f));

                row.name.gameObject.SetActive(true);
                row.name.text = l.Name;
                row.name.color = RefinedUI.Ink;
                row.name.textWrappingMode = TextWrappingModes.NoWrap;
                row.name.overflowMode = TextOverflowModes.Ellipsis;
                // The name is indented by TabH to clear the icon column.
                Place(row.name.rectTransform, px + TabH, -y, pw - TabH, 20f, new Vector2(0f, 1f));

                // Lines with their own Rows show up to eight of them, formatted by PairF, with no
                // Diff filter; rows past the eighth are dropped.
                if (l.Rows != null)
                {
                    int shown = 0;
                    for (int k = 0; k < 8; k++)
                    {
                        var kt = row.k[k];
                        var vt = row.v[k];
                        if (k >= l.Rows.Count) { kt.gameObject.SetActive(false); vt.gameObject.SetActive(false); continue; }
                        var rp = l.Rows[k];
                        kt.gameObject.SetActive(true);
                        vt.gameObject.SetActive(true);
                        kt.text = rp.Label;
                        vt.text = PairF(rp.Now, rp.Next, rp.Fmt, rp.Eps, rp.Suffix ?? "", rp.Prefix ?? "");
                        kt.fontSize = 11f;
                        vt.fontSize = 11f;
                        kt.textWrappingMode = TextWrappingModes.NoWrap;
                        vt.textWrappingMode = TextWrappingModes.NoWrap;
                        // The label takes 52% of the width after the indent and the value 48%, in
                        // 18-unit rows below a 22-unit name line.
                        Place(kt.rectTransform, px + TabH, -(y + 22f + shown * 18), (pw - TabH) * 0.52f, 18f, new Vector2(0f, 1f));
                        Place(vt.rectTransform, px + TabH + (pw - TabH) * 0.52f, -(y + 22f + shown * 18), (pw - TabH) * 0.48f, 18f, new Vector2(0f, 1f));
                        vt.enableAutoSizing = true;
                        vt.fontSizeMin = 9f;
                        vt.fontSizeMax = 11f;
                        shown++;
                    }
                    // At least one row's height is always reserved. With three rows, y grows by 22
                    // + 54 + 10 = 86.
                    y += 22 + Mathf.Max(1, shown) * 18 + 10;
                }
                else
                {
                    // ks, vs and kv are parallel: index k names, formats and gates the same stat.
                    // "≈" marks approximate rates.
                    string[] ks =
                    {
                        L.Id("ui.tree.damage-per-second", "Damage per second") + (l.Approx ? " ≈" : ""),
                        L.Id("ui.tree.average-damage-per-hit", "Average damage per hit"),
                        L.Id("ui.tree.final-damage", "Final damage"),
                        L.Id("ui.tree.attacks-per-second", "Attacks per second") + (l.Approx ? " ≈" : ""),
                        L.Id("ui.crit-base.crit-chance", "Crit chance"),
                        L.Id("ui.tree.crit-multiplier", "Crit multiplier"),
                        L.Id("ui.tree.stamina-per-hit", "Stamina cost"),
                        L.Id("ui.tree.eitr-per-hit", "Eitr cost")
                    };
                    // Crit chance and crit multiplier are scaled by 100 to show as percentages.
                    // Stamina and eitr costs pass less, so a lower cost shows as good.
                    string[] vs =
                    {
                        Pair(l.DpsNow, l.DpsNext),
                        Pair(l.AverageHitNow, l.AverageHitNext),
                        Pair(l.HitNow, l.HitNext),
                        PairF(l.ApsNow, l.ApsNext, "0.00", 0.005f),
                        PairF(l.CritNow * 100f, l.CritNext * 100f, "0.#", 0.05f, "%"),
                        PairF(l.CritMultNow * 100f, l.CritMultNext * 100f, "0", 0.5f, "%"),
                        Pair(l.StamNow, l.StamNext, true),
                        Pair(l.EitrNow, l.EitrNext, true),
                    };
                    // The thresholds apply to raw values. A crit chance threshold of 0.0005
                    // matches 0.05 after the ×100 in vs, and 0.005 on the multiplier matches 0.5
                    // percentage points.
                    bool[] kv =
                    {
                        Diff(l.DpsNow, l.DpsNext, 0.05f),
                        Diff(l.AverageHitNow, l.AverageHitNext, 0.05f),
                        Diff(l.HitNow, l.HitNext, 0.05f),
                        Diff(l.ApsNow, l.ApsNext, 0.005f),
                        Diff(l.CritNow, l.CritNext, 0.0005f),
                        Diff(l.CritMultNow, l.CritMultNext, 0.005f),
                        Diff(l.StamNow, l.StamNext, 0.05f),
                        Diff(l.EitrNow, l.EitrNext, 0.05f),
                    };

                    int shown = 0;
                    for (int k = 0; k < 8; k++)
                    {
                        var kt = row.k[k];
                        var vt = row.v[k];
                        // An unchanged stat is hidden and does not advance shown, so the visible
                        // rows close up without gaps.
                        if (!kv[k])
                        {
                            kt.gameObject.SetActive(false);
                            vt.gameObject.SetActive(false);
                            continue;
                        }
                        kt.gameObject.SetActive(true);
                        vt.gameObject.SetActive(true);
                        kt.text = ks[k];
                        vt.text = vs[k];
                        kt.fontSize = 11f;
                        vt.fontSize = 11f;
                        kt.textWrappingMode = TextWrappingModes.NoWrap;
                        vt.textWrappingMode = TextWrappingModes.NoWrap;
                        Place(kt.rectTransform, px + TabH, -(y + 22f + shown * 18), (pw - TabH) * 0.52f, 18f, new Vector2(0f, 1f));
                        Place(vt.rectTransform, px + TabH + (pw - TabH) * 0.52f, -(y + 22f + shown * 18), (pw - TabH) * 0.48f, 18f, new Vector2(0f, 1f));
                        vt.enableAutoSizing = true;
                        vt.fontSizeMin = 9f;
                        vt.fontSizeMax = 11f;
                        shown++;
                    }
                    y += 22 + Mathf.Max(1, shown) * 18 + 10; // name + stat rows + gap
                }
            }
            // The final height is the accumulated y plus a bottom margin of 6.
            dmgPanel.sizeDelta = new Vector2(S(DmgW), y + 6f);
            PlaceDmgPanel();
        }

        /// <summary>
        /// Produces a one-line state for tests: the panel's position and size or "hidden", whether
        /// the game's item tooltip is active, and the trail socket id or "-".
        /// </summary>
        internal string TestSidePanel => dmgPanel == null ? "none" :
            (dmgPanel.gameObject.activeSelf ? "shown " + dmgPanel.anchoredPosition + " " + dmgPanel.sizeDelta : "hidden") +
            ", item tooltip " + (UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeInHierarchy) +
            ", trail socket " + (trailSocket?.Id ?? "-");

        /// <summary>Puts the side panel beside the card it belongs to: the game's item card for a
        /// trail socket, the tree card otherwise.</summary>
        private void PlaceDmgPanel()
        {
            // A hidden or unbuilt panel has nothing to place.
            if (dmgPanel == null || !dmgPanel.gameObject.activeSelf) return;
            // A set trailSocket means the panel belongs to the game's item card rather than the
            // tree tooltip.
            if (trailSocket != null)
            {
                // The item card is the game's tooltip, sitting wherever it was drawn. Ours goes
                // beside it, never over it, so the card stays clickable and readable.
                RectTransform itemTip = UITooltip.m_tooltip != null ? UITooltip.m_tooltip.transform as RectTransform : null;
                // The card's "Bkg" child is used for its bounds when present, else the tooltip
                // rect itself.
                RectTransform itemBg = itemTip != null ? itemTip.Find("Bkg") as RectTransform ?? itemTip : null;
                // If the item card is not visible, there is nothing to sit beside, so the panel
                // hides.
                if (itemBg == null || !itemBg.gameObject.activeInHierarchy)
                { dmgPanel.gameObject.SetActive(false); return; }

                Vector3[] c = new Vector3[4];
                itemBg.GetWorldCorners(c);   // bottom-left, top-left, top-right, bottom-right, world space
                // The camera is null for an overlay canvas, as RectTransformUtility expects there.
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                Vector2 cardR, cardL;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, c[2], cam, out cardR);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, c[0], cam, out cardL);
                // Subtracting the rect's min shifts pivot-relative local points so the origin is
                // rootRect's bottom-left corner, the frame anchoredPosition is set in here.
                Vector2 o = rootRect.rect.min;
                cardR -= o; cardL -= o;   // into rootRect's bottom-left frame
                Vector2 screen = rootRect.rect.size;

                float x = cardR.x + S(10f);                       // beside, not on
                if (x + dmgPanel.sizeDelta.x > screen.x - 8f)     // off the right edge
                    x = cardL.x - dmgPanel.sizeDelta.x - S(10f);  // the other side of the item card
                // Max(8, …) keeps the clamp range valid when the panel is wider than the screen,
                // pinning it at 8.
                x = Mathf.Clamp(x, 8f, Mathf.Max(8f, screen.x - dmgPanel.sizeDelta.x - 8f));
                // y is the panel's top edge. Example: screen height 1080 and panel height 300
                // clamp y to 308–1072, keeping both edges 8 units inside. The Min keeps the range
                // valid for a panel taller than the screen.
                float y = Mathf.Clamp(cardR.y, Mathf.Min(screen.y - 8f, dmgPanel.sizeDelta.y + 8f), screen.y - 8f);
                dmgPanel.anchoredPosition = new Vector2(x, y);
                return;
            }

            Vector2 bounds = rootRect.rect.size;
            Vector2 pos = tooltip.anchoredPosition;
            // Beside the tooltip, never over it.
            float px = pos.x + tooltip.sizeDelta.x * tooltip.localScale.x + S(10f);
            if (px + dmgPanel.sizeDelta.x > bounds.x - 8f)
                px = pos.x - dmgPanel.sizeDelta.x - S(10f);      // or the other side if there is no room
            px = Mathf.Clamp(px, 8f, Mathf.Max(8f, bounds.x - dmgPanel.sizeDelta.x - 8f));
            float py = Mathf.Clamp(pos.y, Mathf.Min(bounds.y - 8f, dmgPanel.sizeDelta.y + 8f), bounds.y - 8f);
            dmgPanel.anchoredPosition = new Vector2(px, py);
        }

        /// <summary>
        /// Resets every tooltip state: craft tip, pin, sticky, hovered option and node. It also
        /// hides the side panel and the wiki tip.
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

        /// <summary>Probe: places a tooltip of this height and returns its scaled height and the
        /// window's height, or float.MaxValue for the first if its bottom would leave the screen.
        /// The tooltip is put back the way it was afterwards.</summary>
        internal Vector2 TestTipFit(float height)
        {
            // Returns zero when the window has not been built.
            if (tooltip == null || rootRect == null) return Vector2.zero;
            // The size is restored and PositionTooltip runs again, so scale and position also
            // return to what they were.
            Vector2 saved = tooltip.sizeDelta;
            tooltip.sizeDelta = new Vector2(saved.x, height);
            PositionTooltip();
            Vector2 size = new Vector2(tooltip.sizeDelta.y * tooltip.localScale.y, rootRect.rect.size.y);
            float y = tooltip.anchoredPosition.y;
            tooltip.sizeDelta = saved;
            PositionTooltip();
            // y is the card's top edge, so y minus the scaled height below zero means the bottom
            // left the screen.
            return y - size.x >= 0f ? size : new Vector2(float.MaxValue, size.y);
        }

        private void PositionTooltip()
        {
            Vector2 local;
            // A null camera treats the canvas as screen-space overlay.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, Input.mousePosition, null, out local);
            Vector2 bounds = rootRect.rect.size;

            // Full size, shrunk only when the card is taller than the screen.
            float scale = Mathf.Min(1f, (bounds.y - 16f) / Mathf.Max(1f, tooltip.sizeDelta.y));
            // The scale is written only when it differs.
            if (!Mathf.Approximately(tooltip.localScale.x, scale)) tooltip.localScale = new Vector3(scale, scale, 1f);

            float width = tooltip.sizeDelta.x * scale;
            float height = tooltip.sizeDelta.y * scale;
            // Below and right of the cursor normally; wherever keeps the whole card on screen.
            Vector2 mouse = local + bounds * 0.5f;
            float px = mouse.x + 24f;
            float py = mouse.y - 24f;
            // If the card would cross the right edge it flips left of the cursor, and if it would
            // cross the bottom it flips above.
            if (px + width > bounds.x - 8f) px = mouse.x - 24f - width;
            if (py - height < 8f) py = mouse.y + 24f + height;
            px = Mathf.Clamp(px, 8f, Mathf.Max(8f, bounds.x - width - 8f));
            // py is the card's top edge, clamped the same way as the side panel.
            py = Mathf.Clamp(py, Mathf.Min(bounds.y - 8f, height + 8f), bounds.y - 8f);
            tooltip.anchoredPosition = new Vector2(px, py);
        }

        /// <summary>
        /// Lazily gets or adds a CanvasGroup. The tooltip blocks raycasts only while pinned or
        /// sticky, so a plain hover tip lets clicks pass through to the tree.
        /// </summary>
        private void SyncTipRaycast()
        {
            if (tooltip == null) return;
            if (tipGroup == null) tipGroup = tooltip.GetComponent<CanvasGroup>() ?? tooltip.gameObject.AddComponent<CanvasGroup>();
            bool blocking = tipPinned || tipSticky;
            if (tipGroup.blocksRaycasts != blocking) tipGroup.blocksRaycasts = blocking;
        }

        private float Reach
        {
            get
            {
                // Zero or less means not yet computed. The value is the largest node distance from
                // the origin, and the result never drops below 1.
                if (reachCache <= 0f)
                {
                    foreach (var n in Tree.Nodes.Values) reachCache = Mathf.Max(reachCache, n.Pos.magnitude);
                }
                return Mathf.Max(1f, reachCache);
            }
        }

        /// <summary>Keeps the tree within the window: the pan goes no farther than the tree's
        /// reach at this zoom, plus a fixed margin.</summary>
        private void ClampPan()
        {
            // Example: a reach of 2000 at zoom 0.5 lets the content move up to 1120 each way on
            // either axis.
            float r = Reach * zoom + 120f;
            Vector2 p = content.anchoredPosition;
            content.anchoredPosition = new Vector2(Mathf.Clamp(p.x, -r, r), Mathf.Clamp(p.y, -r, r));
        }

        public void Pan(Vector2 delta)
        {
            flying = false;   // a grab cancels a flight
            // Dividing by the canvas scale factor turns screen pixels into canvas units.
            content.anchoredPosition += delta / canvas.scaleFactor;
            ClampPan();
            cullDirty = true;
        }

        /// <summary>Zoom floor: at it the tree's span is TreeOverflow times the viewport height.</summary>
        private float MinZoom
        {
            get
            {
                // 900 stands in for the height until the viewport has a real layout.
                float h = viewportRect != null && viewportRect.rect.height > 1f ? viewportRect.rect.height : 900f;
                // This is the zoom at which the tree's diameter, 2 × Reach, spans TreeOverflow
                // viewport heights, kept between 0.02 and MaxZoom.
                return Mathf.Clamp(h * TreeOverflow / (2f * Reach), 0.02f, MaxZoom);
            }
        }

        /// <param name="rawDelta">The mouse wheel's delta, in notches or the Input System's
        /// hundreds; one rule for both, so the control reads the same everywhere.</param>
        public void Zoom(float rawDelta)
        {
            if (Mathf.Approximately(rawDelta, 0f)) return;
            // Only the first raw scroll delta is logged.
            if (!loggedScroll)
            {
                loggedScroll = true;
                Plugin.Log?.LogInfo(string.Format("Tree zoom: raw scroll delta {0:0.###}", rawDelta));
            }
            // Deltas of 40 or more are read as 120 per notch (240 gives 2), 0.4 to 40 as notches,
            // and smaller ones as a single notch in their direction (0.1 gives 1).
            float notches = Mathf.Abs(rawDelta) >= 40f ? rawDelta / 120f
                              : Mathf.Abs(rawDelta) >= 0.4f ? rawDelta : Mathf.Sign(rawDelta);
            // The configured speed is clamped to 0.25–4 and defaults to 1 when the setting is
            // absent.
            notches *= Mathf.Clamp(Plugin.ZoomSpeed != null ? Plugin.ZoomSpeed.Value : 1f, 0.25f, 4f);
            // Notches are capped at ±5 and become a multiplicative factor of ZoomStep raised to
            // the notch count.
            ZoomBy(Mathf.Pow(ZoomStep, Mathf.Clamp(notches, -5f, 5f)));
        }

        public void ZoomBy(float factor)
        {
            flying = false;
            // During an ease the factor applies to the pending target, so quick wheel turns
            // compound instead of restarting from the current zoom.
            float target = Mathf.Clamp((zooming ? zoomTarget : zoom) * factor, MinZoom, MaxZoom);
            // At a zoom limit with no ease running, there is nothing to do.
            if (Mathf.Approximately(target, zoom) && !zooming) return;
            // Where the pointer sits on the content right now: every level of the ease keeps
            // that point under the pointer, and the landing level does it exactly.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewportRect, Input.mousePosition, null, out zoomAt))
                zoomAt = Vector2.zero;
            // zoomPivot is the content-space point under the pointer. TickZoom sets position =
            // zoomAt − zoomPivot × zoom, which keeps that point fixed at every step.
            zoomPivot = (zoomAt - content.anchoredPosition) / zoom;
            zoomTarget = target;
            zooming = true;
        }

        /// <summary>Advances the eased zoom one frame on the real clock, a frame's step capped at
        /// a tenth of a second, and snaps once within 0.2% of the target.</summary>
        private void TickZoom()
        {
            if (!zooming) return;
            // Exponential smoothing makes the ease independent of frame rate. The 0.1 s cap keeps
            // a frame hitch from jumping most of the way at once.
            float blend = 1f - Mathf.Exp(-ZoomSpeed * Mathf.Min(0.1f, Time.unscaledDeltaTime));
            float next = Mathf.Lerp(zoom, zoomTarget, blend);
            // The zoom snaps within 0.2% of the target; for a target of 1.0 that is within 0.002.
            if (Mathf.Abs(next - zoomTarget) < zoomTarget * 0.002f) { next = zoomTarget; zooming = false; }
            zoom = next;
            content.localScale = Vector3.one * zoom;
            content.anchoredPosition = zoomAt - zoomPivot * zoom;
            // The pan clamp runs after the pivot placement, so near the pan limits the point may
            // drift off the pointer.
            ClampPan();
            cullDirty = true;    // the visible band moved under the nodes
        }

        /// <summary>Zooms so the whole tree fits the window, centred.</summary>
        public void FitToScreen()
        {
            // The span is recomputed here rather than read from Reach, with a floor of 1.
            float span = 1f;
            foreach (Node n in Tree.Nodes.Values) span = Mathf.Max(span, n.Pos.magnitude);
            Vector2 size = rootRect.rect.size;
            float reserve = 120f;
            // Example: a 1920×1080 window and a span of 2000 give min(1800, 860) × 0.5 / 2240 ≈
            // 0.192, then the result is clamped to the zoom limits.
            zoom = Mathf.Clamp(Mathf.Min(size.x - reserve, size.y - 220f) * 0.5f / (span + 240f), MinZoom, MaxZoom);
            // Any running ease is cancelled so TickZoom does not pull the zoom away from the fit.
            zoomTarget = zoom;
            zooming = false;
            content.localScale = Vector3.one * zoom;
            content.anchoredPosition = Vector2.zero;
            ClampPan();
            cullDirty = true;
        }

        private void TickInventoryKey()
        {
            // The key is ignored while any settings, builds or wiki text field is being typed in.
            if (InventoryGui.instance == null || SettingsWindow.Typing || BuildsWindow.Typing || WikiWindow.Typing) return;
            if (!InventoryKeyDown()) return;
            // Debounced: one press toggles the inventory once.
            if (Time.unscaledTime - inventoryKeyAt < 0.15f) return;
            inventoryKeyAt = Time.unscaledTime;

            // Search focus is released before the inventory toggles.
            if (searchFocused) FocusSearch(false);
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            else InventoryGui.instance.Show(null, 1);
        }
    }
}
