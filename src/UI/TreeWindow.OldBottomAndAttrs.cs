/*
 * Builds the tree window's bottom strip and its "Character bonuses" panel, and runs the hover
 * tooltip for the three attribute cells. The bottom strip holds a version label, a server notice
 * line with a manual re-check button, and a report button. RefreshDevLine polls RemoteStatus no
 * more than once per quarter second and shows or hides the notice and its button together.
 * BuildAttrBox creates the scrolling bonus panel once; rows come from a pool in EnsureRow, and
 * BonusRow and BonusHeading fill them while moving a shared y cursor down. SizeBonusPanel grows
 * the group by the body height only while attrOpen is set. ShowAttrTip fills and places the
 * attribute tooltip, HideAttrTip only marks it as leaving, and TickAttrTip closes it once the
 * pointer is outside both the cell and the tip.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Inventory;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using LocalizationManager;
using PassiveTree.Data;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        void BuildBottomControls()
        {
            // Faint version label filled with the plugin version through a localized format
            // string.
            versionText = UiKit.Text(root.transform, "Version",
                string.Format(L.Id("ui.tree.mod-version", "Path of Selnotix {0}"), PluginInfo.PLUGIN_VERSION),
                13f, new Color(0.78f, 0.8f, 0.84f, 0.45f), TMPro.TextAlignmentOptions.BottomLeft);
            UiKit.Rect(versionText.gameObject, new Vector2(0, 0), new Vector2(12, 6),
                new Vector2(400, 18), new Vector2(0, 0));
            versionText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            versionText.outlineWidth = 0f;
            // Pure labels give up raycasts so clicks over them still reach whatever lies
            // underneath.
            versionText.raycastTarget = false;

            // Starts empty and hidden; RefreshDevLine fills it and shows it only when RemoteStatus
            // has a line.
            devLine = UiKit.Text(root.transform, "DevStatus", "", 16f,
                new Color(0.88f, 0.91f, 0.94f), TMPro.TextAlignmentOptions.Left);
            UiKit.Rect(devLine.gameObject, new Vector2(0, 0), new Vector2(24, 24),
                new Vector2(1100, 28), new Vector2(0, 0));
            devLine.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            devLine.fontStyle = TMPro.FontStyles.Bold;
            devLine.outlineWidth = 0f;
            devLine.raycastTarget = false; // a label, not a button
            devLine.gameObject.SetActive(false);
            // Manual re-check, sibling of the notice line (v3.0.6). Hidden
            // with it whenever no notice shows, so the normal window has
            // no extra UI.
            devCheck = UiKit.Button(root.transform, L.Id("ui.tree.check-now", "Check now"),
                new Vector2(0, 0), new Vector2(112, 50), new Vector2(176, 30),
                () => { RemoteStatus.CheckNow(); devLineAt = 0f; RefreshDevLine(); }, 14f, false);
            // Hidden until a notice shows. Its click handler zeroes devLineAt before calling
            // RefreshDevLine, so the quarter-second throttle cannot skip the refresh that follows
            // CheckNow.
            devCheck.gameObject.SetActive(false);

            // The button's transform is kept in bugsBtn; a click opens the "bugs" link.
            bugsBtn = UiKit.Button(root.transform, L.Id("ui.tree.report-a-problem", "Report a problem"), new Vector2(0, 0), new Vector2(144, 144), new Vector2(240, 44), () => DiscordLink.Open("bugs"), 18f, true).transform;
        }

        // ----- server notice line (single source = RemoteStatus) -----
        void RefreshDevLine()
        {
            // Called before BuildBottomControls has run, this does nothing.
            if (devLine == null) return;
            // Throttles to once per 0.25 s of unscaled time, which keeps advancing even when the
            // game's time scale is zero.
            if (Time.unscaledTime - devLineAt < 0.25f) return;
            devLineAt = Time.unscaledTime;
            // An empty string means there is no notice, so the line and its button are hidden.
            string line = RemoteStatus.Line();
            bool show = line.Length > 0;
            // Active state and sibling order change only on a transition. Moving both to last
            // sibling draws them above siblings added later.
            if (devLine.gameObject.activeSelf != show)
            {
                devLine.gameObject.SetActive(show);
                if (show) devLine.transform.SetAsLastSibling();
                if (devCheck != null) { devCheck.gameObject.SetActive(show);
                    if (show) devCheck.transform.SetAsLastSibling(); }
            }
            // The text is only written while visible; a hidden line keeps its old text.
            if (show) devLine.text = line;
        }


        // ----- the "Character bonuses" block -----
        internal System.Collections.Generic.List<string> BonusLinesForTest()
        {
            // Forces the panel open so RefreshAttrs fills the rows, and leaves it open afterwards.
            attrOpen = true;
            RefreshAttrs();
            var acc = new System.Collections.Generic.List<string>();
            foreach (var r in bonusRows)
            {
                // Skips pooled rows whose label is inactive.
                if (r.label == null || !r.label.gameObject.activeSelf) continue;
                // Each entry reads "label | value"; a row without a value text gives an empty
                // right side.
                acc.Add(r.label.text + " | " + (r.value != null ? r.value.text : ""));
            }
            return acc;
        }

        void SizeBonusPanel()
        {
            // Does nothing until BuildAttrBox has created the group.
            if (topInfoGroup == null) return;
            if (craftMode) { CraftHeader(); return; }
            var L = UnifiedInfoLayout.For(rootRect.rect.width, rootRect.rect.height, UiKit.BarScale);
            if (attrFull != null) attrFull.sizeDelta = new Vector2(TasksW, L.BodyHeight);
            // The 194 matches the fixed top part above attrFull. For example, with a body height
            // of 300 the group is 494 tall when open and 194 when closed.
            topInfoGroup.sizeDelta = new Vector2(TasksW, 194f + (attrOpen ? L.BodyHeight : 0f));
        }

        void BuildAttrBox()
        {
            // The panel hangs 194 below the top of topInfoGroup and is 400 tall until
            // SizeBonusPanel resizes it.
            attrFull = UiKit.Rect(UiKit.Go("AttrsFull", topInfoGroup),
                new Vector2(0, 1), new Vector2(0, -194), new Vector2(TasksW, 400), new Vector2(0, 1));
            UiKit.Rect(UiKit.Text(attrFull, "BonusTitle",
                    L.Id("ui.tree.character-bonuses", "Character bonuses"), 18f,
                    RefinedUI.Gold, TMPro.TextAlignmentOptions.Left).gameObject,
                new Vector2(0, 1), new Vector2(20, -10), new Vector2(380, 30), new Vector2(0, 1));
            // The pool is emptied because the rows will now be created under this new content
            // object.
            bonusRows.Clear();

            // Scroll window for long families. The viewport is a child of the
            // plaque, so it cannot spill onto the footer buttons.
            var viewport = UiKit.Go("BonusViewport", attrFull);
            UiKit.Stretch(viewport, 20, 30, 44, 16);
            // Clips rows that scroll outside the viewport.
            viewport.AddComponent<RectMask2D>();
            // A transparent image that still takes raycasts, so drags and wheel input over empty
            // parts of the viewport reach the ScrollRect.
            Graphic clear = viewport.AddComponent<Image>();
            clear.color = Color.clear;
            clear.raycastTarget = true;
            bonusContent = UiKit.Go("BonusContent", viewport.transform).GetComponent<RectTransform>();
            // Content spans the full width and is pinned to the top with a top-left pivot. Rows
            // grow downward, and an anchoredPosition of zero means scrolled to the top.
            bonusContent.anchorMin = new Vector2(0f, 1f); bonusContent.anchorMax = new Vector2(1f, 1f);
            bonusContent.pivot = new Vector2(0f, 1f);
            bonusContent.anchoredPosition = Vector2.zero; bonusContent.sizeDelta = Vector2.zero;
            // Vertical-only scrolling, clamped so the content cannot be pulled past its ends.
            bonusScroll = attrFull.gameObject.AddComponent<ScrollRect>();
            bonusScroll.viewport = viewport.GetComponent<RectTransform>(); bonusScroll.content = bonusContent;
            bonusScroll.horizontal = false; bonusScroll.vertical = true;
            bonusScroll.movementType = ScrollRect.MovementType.Clamped;
            UiKit.Wheel(bonusScroll, 80f);

            // A wide, high-contrast bar rather than a hairline thread.
            var vbar = UiKit.Image(attrFull, "ScrollTrack", UiKit.White, Hex("#172126"), Image.Type.Simple);
            // The track sits on the right edge, 5 wide (from -15 to -10). It runs from 16 above
            // the bottom to 44 below the top.
            vbar.preserveAspect = false;
            RectTransform vr = vbar.rectTransform;
            vr.anchorMin = new Vector2(1f, 0f); vr.anchorMax = new Vector2(1f, 1f);
            vr.offsetMin = new Vector2(-15f, 16f); vr.offsetMax = new Vector2(-10f, -44f);
            var handle = UiKit.Image(vbar.transform, "Handle",
                RefinedUI.ExperienceFill, Color.white, Image.Type.Simple);
            handle.preserveAspect = false; handle.raycastTarget = true;
            UiKit.Stretch(handle.gameObject, 0, 0, 0, 0);
            var sb = vbar.gameObject.AddComponent<Scrollbar>();
            // BottomToTop is the direction a vertical ScrollRect scrollbar uses.
            sb.handleRect = handle.rectTransform; sb.targetGraphic = handle; sb.direction = Scrollbar.Direction.BottomToTop;
            bonusScroll.verticalScrollbar = sb;
            // AutoHide removes the bar whenever the content fits inside the viewport.
            bonusScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            attrFull.gameObject.SetActive(false); // shows only when there's room (see RefreshAttrs)

            // The tooltip is anchored and pivoted bottom-left on root, so ShowAttrTip's
            // anchoredPosition is measured from root's bottom-left.
            attrTip = TipShell(root.transform, "AttrTip", AttrTipW, out attrTipTitle);
            attrTip.anchorMin = attrTip.anchorMax = new Vector2(0, 0); attrTip.pivot = new Vector2(0, 0);
            // Placeholder icon; ShowAttrTip replaces the sprite for each cell.
            attrTipIcon = UiKit.Image(attrTip, "Icon", UiKit.Attr("icon-intelligence", AttrScale, pad: 4f), Color.white);
            float headH = HeadH;
            UiKit.Rect(attrTipIcon.gameObject, new Vector2(0, 1), new Vector2(S(26), -(headH * HeadBgY + S(6))), new Vector2(S(30), S(30)), new Vector2(0, 1));
            attrTipPer = UiKit.Text(attrTip, "Per", L.Id("ui.tree.per-point", "Per point"), 13f, TipDimC);
            attrTipText = UiKit.Text(attrTip, "Text", "", 15f, TipTextC);
            attrTipDmg = UiKit.Text(attrTip, "Dmg", "", 15f, TipTextC);
            attrTipArms = UiKit.Text(attrTip, "Arms", "", 14f, TipDimC);
            // Both stay hidden until a cell is hovered.
            attrTipIcon.gameObject.SetActive(false); attrTip.gameObject.SetActive(false);
        }

        // What a point actually does, from the game's own numbers.
        string AttrWorth(Stat st)
        {
            // With no bound character, the current totals are computed from zero.
            float own = bound != null ? bound.Stats.Get(st) : 0f;
            string now(string v) => "<size=85%><color=#8E8470>(" + v + ")</color></size>";
            var lines = new System.Collections.Generic.List<string>();
            // Each grant from this attribute adds one line: its description at coefficient c, then
            // the current total own*c in muted brackets. For example, 20 points with c = 0.5 shows
            // GrantNumber of 10.
            foreach ((Stat from, Stat to, float c) g in StatText.AttrGrants)
                if (g.from == st)
                    lines.Add(StatText.DescribeRich(g.to, g.c, "#c9dca8", "#c9dca8") + " "
                        + now(StatText.GrantNumber(g.to, own * g.c)));
            // An attribute with no grants yields an empty string.
            return string.Join("\n", lines);
        }

        string AttrDamageLine(Stat st)
        {
            float own = bound != null ? bound.Stats.Get(st) : 0f;
            // The number is always formatted with the invariant culture, whatever the player's
            // language. The decimal separator is therefore a dot, for example "0.40".
            var cur = CultureInfo.InvariantCulture;
            // With own = 0 the result is 0.4 * (1 + 0) = 0.40, and negative totals are clamped to
            // 0 first. With own = 100 it becomes 0.4 * (1 + AttrCoef).
            float mult = 0.4f * (1f + StatText.AttrCoef * Mathf.Pow(Mathf.Max(0f, own) / 100f, 0.75f));
            return L.Id("ui.tree.raises-the-skill-multiplier-of", "Raises the skill multiplier of its own weapon") + ": <b><color=#c9dca8><size=115%>" + mult.ToString("0.00", cur)
                + "</size></color></b> <size=85%><color=#8E8470>(" + string.Format(L.Id("ui.tree.0-40-with-no-attribute", "0.40 with no attribute, 1.00 at {0} points"), 300f.ToString("0", cur)) + ")</color></size>";
        }

        /// <summary>
        /// The default branch covers every stat other than Finesse and Might.
        /// </summary>
        static string AttrArms(Stat st) { switch (st) {
            case Stat.AttrFinesse: return L.Id("ui.tree.bows-fists-axes-spears-crossbows", "bows, fists, axes, spears, crossbows, knives");
            case Stat.AttrMight: return L.Id("ui.tree.attr-arms.might", "clubs, pickaxes, swords, polearms, scepters, axes, spears, crossbows");
            default: return L.Id("ui.tree.attr-arms.spirit", "staves, bombs, swords, polearms, scepters, knives"); } }

        void LayoutAttrTip()
        {
            float headH = HeadH;
            float pad = S(30f);
            float w = AttrTipW - pad * 2f;
            // The y cursor starts just below the header band and moves down as lines are placed.
            float y = headH + S(14);
            // Places a text at the current y with its preferred height at width w (at least
            // S(16)), then moves y down by that height plus the gap.
            void line(TMPro.TextMeshProUGUI t, float gap)
            {
                float h = Mathf.Max(S(16f), t.GetPreferredValues(t.text, w, 0).y);
                Place(t.rectTransform, pad, -y, w, h, new Vector2(0, 1));
                y += h + gap;
            }
            float titleBg = headH * HeadBgH;
            // The title is measured at a fixed width and centred in the header band. With a band
            // 40 tall and text 20 tall, it sits 10 below the band's top.
            float textH = attrTipTitle.GetPreferredValues(attrTipTitle.text, 326.8f, 0).y;
            Place(attrTipTitle.rectTransform, 215f, -(headH * HeadBgY + (titleBg - textH) / 2f), 326.8f - S(24), textH, new Vector2(0.5f, 1));
            // Call order sets the vertical order, because each call moves y down.
            line(attrTipPer, S(6)); line(attrTipText, S(10)); line(attrTipDmg, S(6)); line(attrTipArms, S(4));
            // The tip's height is the final cursor plus a bottom margin.
            attrTip.sizeDelta = new Vector2(AttrTipW, y + S(16));
        }

        void ShowAttrTip(int i)
        {
            // A different cell still waiting to close is closed properly so its hover colours
            // reset. Re-entering the same cell only cancels the pending close.
            if (attrTipLeaving >= 0 && attrTipLeaving != i) CloseAttrTip(attrTipLeaving);
            attrTipLeaving = -1;
            var c = attrCells[i];
            c.Item1.color = CellHover; c.Item2.gameObject.SetActive(true);
            c.Item3.color = CellNameHover; attrTip.gameObject.SetActive(true); attrTip.transform.SetAsLastSibling();
            attrTipIcon.gameObject.SetActive(true);
            // Index 0, 1 and any other choose three different icons, so the sprite depends on the
            // order of attrCells.
            attrTipIcon.sprite = UiKit.Attr(i == 0 ? "icon-strength" : (i == 1 ? "icon-dexterity" : "icon-intelligence"), AttrScale, pad: 4f);
            attrTipTitle.text = c.Item3.text;
            attrTipText.text = Wiki.Mark(AttrWorth(c.Item5));
            attrTipDmg.text = Wiki.Mark(AttrDamageLine(c.Item5));
            attrTipArms.text = Wiki.Mark(AttrArms(c.Item5));
            // The layout runs before positioning, because the placement below reads the tip's
            // final sizeDelta.
            LayoutAttrTip(); Dress(attrTipText); Dress(attrTipDmg); Dress(attrTipArms);

            // Converts the cell's bottom-left corner to root's local space with a null camera.
            Rect r = c.Item1.rectTransform.rect;
            Vector3 wbl = c.Item1.rectTransform.TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect,
                RectTransformUtility.WorldToScreenPoint(null, wbl), null, out Vector2 local);
            // From the bar's bottom-left corner, below it.
            Vector2 size = rootRect.rect.size;
            // Half the root size is added to local, and the tip's height plus 4 is subtracted so
            // its top sits 4 below the cell.
            Vector2 pos = local + size * 0.5f + new Vector2(0, -(attrTip.sizeDelta.y + 4f));
            // Keeps an 8-unit margin. The Max keeps the upper bound at or above 8, so a tip wider
            // than root is pinned at 8. With root 1000 wide and tip 400, x stays within 8 to 592.
            pos.x = Mathf.Clamp(pos.x, 8f, Mathf.Max(8f, size.x - attrTip.sizeDelta.x - 8f));
            pos.y = Mathf.Clamp(pos.y, 8f, Mathf.Max(8f, size.y - attrTip.sizeDelta.y - 8f));
            attrTip.anchoredPosition = pos;
        }

        void HideAttrTip(int i)
        {
            // The close is deferred so the pointer can move from the cell onto the tip;
            // TickAttrTip decides later.
            attrTipLeaving = i;
        }

        void CloseAttrTip(int i)
        {
            var c = attrCells[i];
            c.Item1.color = CellBg; c.Item2.gameObject.SetActive(false);
            c.Item3.color = CellName;
            attrTip.gameObject.SetActive(false);
            // Also hides any wiki tip that was opened from the tooltip's marked text.
            HideWikiTip();
            attrTipLeaving = -1;
        }

        void TickAttrTip()
        {
            int i = attrTipLeaving;
            // -1 means nothing is pending.
            if (i < 0 || i >= attrCells.Count) return;
            var m = (Vector2)Input.mousePosition;
            // The tip stays open while the pointer is over the tip or over the cell that opened
            // it.
            if (RectTransformUtility.RectangleContainsScreenPoint(attrTip, m, null)) return;
            if (RectTransformUtility.RectangleContainsScreenPoint(attrCells[i].Item1.rectTransform, m, null)) return;
            CloseAttrTip(i);
        }

        void ToggleAttrs()
        {
            attrOpen = !attrOpen;
            RefreshAttrs();
            // Opening scrolls back to the top and stops any leftover inertia.
            if (attrOpen && bonusScroll != null)
            {
                bonusScroll.StopMovement();
                bonusContent.anchoredPosition = Vector2.zero;
            }
        }

        void BonusRow(int index, string label, string value, Color color,
            ref float y, float width, bool zebra)
        {
            // Reuses or creates the pooled row at this index.
            var (bg, l, v) = EnsureRow(index);
            l.gameObject.SetActive(true); v.gameObject.SetActive(value.Length > 0);
            l.text = Wiki.Mark(label); l.color = TipTextC; l.fontSize = 16f;
            v.text = value; v.color = color;
            // The value column is at least PlaqueDesignH wide, and the label loses that width plus
            // a 16 gap. With width 400 and a 60-wide value, the label gets 324.
            float valueWidth = value.Length > 0 ? Mathf.Max(PlaqueDesignH, v.GetPreferredValues(value).x + 4f) : 0f;
            float w = width - (valueWidth > 0f ? valueWidth + 16f : 0f);
            // A row is at least 22 tall and grows when the label wraps.
            float h = Mathf.Max(22f, l.GetPreferredValues(l.text, w, 0).y + 2f);
            UiKit.Rect(l.gameObject, new Vector2(0, 1), new Vector2(6, -y), new Vector2(w - 6, h), new Vector2(0, 1));
            UiKit.Rect(v.gameObject, new Vector2(0, 1), new Vector2(width - valueWidth, -y), new Vector2(valueWidth, h), new Vector2(0, 1));
            // The zebra background reaches 2 above and 2 below the row's text.
            bg.gameObject.SetActive(zebra);
            if (zebra) { bg.color = ZebraC; UiKit.Rect(bg.gameObject, new Vector2(0, 1), new Vector2(0, -(y - 2f)), new Vector2(width, h + 4f), new Vector2(0, 1)); }
            Dress(l);
            // Rows are spaced 5 apart.
            y += h + 5f;
        }

        // A section heading: gold label on the left, item count at the
        // right, and a thin gold rule under it.
        void BonusHeading(int index, string title, int count, ref float y, float width)
        {
            // The row's background is reused as a 1-unit gold rule at 22% alpha, 21 below the
            // heading's top.
            var (bg, l, v) = EnsureRow(index);
            l.gameObject.SetActive(true); v.gameObject.SetActive(true);
            l.text = title; l.color = RefinedUI.Gold; l.fontSize = 15f;
            v.text = count.ToString(); v.color = RefinedUI.Muted;
            UiKit.Rect(l.gameObject, new Vector2(0, 1), new Vector2(0, -y),
                new Vector2(width - 40, 22), new Vector2(0, 1));
            UiKit.Rect(v.gameObject, new Vector2(0, 1), new Vector2(width - 40, -y),
                new Vector2(40, 22), new Vector2(0, 1));
            bg.gameObject.SetActive(true);
            bg.color = new Color(RefinedUI.Gold.r, RefinedUI.Gold.g, RefinedUI.Gold.b, 0.22f);
            UiKit.Rect(bg.gameObject, new Vector2(0, 1), new Vector2(0, -(y + 21)),
                new Vector2(width, 1), new Vector2(0, 1));
            // A heading always advances the cursor by a fixed 28.
            y += 28f;
        }

        (Image bg, TMPro.TextMeshProUGUI label, TMPro.TextMeshProUGUI value) EnsureRow(int index)
        {
            // The pool grows lazily up to the requested index; this method never removes rows.
            while (bonusRows.Count <= index)
            {
                Image bg = UiKit.Image(bonusContent, "BonusBg", UiKit.White, ZebraC); bg.preserveAspect = false; bg.raycastTarget = false;
                var l = UiKit.Text(bonusContent, "BonusLabel", "", 16f, TipTextC);
                var v = UiKit.Text(bonusContent, "BonusValue", "", 16f, RefinedUI.Good, TMPro.TextAlignmentOptions.TopRight);
                l.raycastTarget = true; v.raycastTarget = true;
                bonusRows.Add((bg, l, v));
            }
            return bonusRows[index];
        }

        // Order: the character's body first, then what it does, then how
        // it survives and moves.
        static string[] BonusSectionOrder
        {
            get
            {
                // A new array is built on each read, so the names follow the current language.
                return new[] {
                    L.Id("ui.tree.body", "Body"), L.Id("ui.tree.offence", "Offence"), L.Id("ui.tree.elements-ailments", "Elements & Ailments"), L.Id("ui.tree.defence", "Defence"),
                    L.Id("ui.tree.movement", "Movement"), L.Id("ui.tree.crafting", "Crafting"), L.Id("ui.tree.gathering", "Gathering"), L.Id("ui.tree.other", "Other") };
            }
        }

        // Which section a stat belongs to. Ordered: an early tag wins.
        static string BonusSection(Stat s)
        {
            // Section tables are checked in order, and the first entry with any tag matching one
            // of the stat's tags wins. A stat with no match but a "weapon-" tag falls into
            // Offence; anything else goes to Other.
            var has = StatText.Tags(s);
            foreach (var (key, fb, tags) in BonusSectionTags)
                foreach (var t in tags)
                    foreach (var h in has)
                        if (h == t) return L.Id("ui.tree.section." + key, fb);
            foreach (var h in has)
                if (h.StartsWith("weapon-")) return L.Id("ui.tree.section.offence", "Offence");
            return L.Id("ui.tree.section.other", "Other");
        }
    }
}
