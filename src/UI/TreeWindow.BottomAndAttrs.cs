/*
 * Builds and drives the lower controls and the attribute panels of the progression window: a
 * version line, a remote status line with its check button, a problem-report button, the scrolling
 * bonus card, and the hover card for the attribute cells. The build methods create each object
 * once and leave the status line, its button, the bonus card and the hover card hidden.
 * RefreshDevLine, SizeBonusPanel and TickAttrTip run again later to show, size or close them.
 * Bonus rows are pooled by index in bonusRows and rewritten in place. The hover card is filled,
 * measured by LayoutAttrTip, then positioned against the hovered cell inside the root rectangle.
 */
using System.Collections.Generic;
using BepInEx;
using TMPro;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        /// <summary>
        /// Everything here hangs off root and is anchored to its bottom-left corner, so the
        /// sizeDelta and offset pairs are measured from that corner.
        /// </summary>
        void BuildBottomControls()
        {
            versionText = UiKit.Text(
                root.transform,
                "Version",
                string.Format(L.Id("ui.tree.mod-version", "Path of Selnotix {0}"), "7.5.7"),
                13f,
                new Color(0.78f, 0.8f, 0.84f, 0.45f),
                TextAlignmentOptions.BottomLeft,
                false);
            UiKit.Rect(versionText.gameObject, new Vector2(0f, 0f), new Vector2(12f, 6f),
                       new Vector2(400f, 18f), new Vector2(0f, 0f));
            versionText.textWrappingMode = TextWrappingModes.NoWrap;
            versionText.outlineWidth = 0f;
            // With raycasts off, the version line never swallows clicks meant for whatever lies
            // beneath it.
            versionText.raycastTarget = false;

            devLine = UiKit.Text(
                root.transform,
                "DevStatus",
                "",
                16f,
                new Color(0.88f, 0.91f, 0.94f),
                TextAlignmentOptions.Left,
                false);
            UiKit.Rect(devLine.gameObject, new Vector2(0f, 0f), new Vector2(24f, 24f),
                       new Vector2(1100f, 28f), new Vector2(0f, 0f));
            devLine.textWrappingMode = TextWrappingModes.NoWrap;
            devLine.fontStyle = FontStyles.Bold;
            devLine.outlineWidth = 0f;
            devLine.raycastTarget = false;
            // The status line and its button start hidden; RefreshDevLine shows them together once
            // RemoteStatus.Line returns non-empty text.
            devLine.gameObject.SetActive(false);
            //  Checks the remote status now, instead of waiting for the next poll.
            devCheck = UiKit.Button(
                root.transform, L.Id("ui.tree.check-now", "Check now"),
                new Vector2(0f, 0f), new Vector2(112f, 50f), new Vector2(176f, 30f),
                () =>
                {
                    RemoteStatus.CheckNow();
                    // Zeroing the throttle stamp lets the RefreshDevLine call just below pass its
                    // quarter-second check, so the new status shows at once instead of on a later
                    // tick.
                    devLineAt = 0f;
                    RefreshDevLine();
                },
                14f, false);
            devCheck.gameObject.SetActive(false);
            //  The report-a-problem button sits at the bottom left of the screen.
            bugsBtn = UiKit.Button(
                          root.transform, L.Id("ui.tree.report-a-problem", "Report a problem"),
                          new Vector2(0f, 0f), new Vector2(144f, 144f), new Vector2(240f, 44f),
                          () => DiscordLink.Open("bugs"),
                          18f, true).transform;
        }
        //  Write the remote status, when there is one, at most four times a second;
        //  the line and its button are shown or hidden only when that changes.
        void RefreshDevLine()
        {
            if (devLine == null) return;
            // Example: a call at 10.10 s after a write at 10.00 s returns early; the next call at
            // 10.26 s or later writes again.
            if (Time.unscaledTime - devLineAt < 0.25f) return;   //  the status changes on a slow timer
            devLineAt = Time.unscaledTime;
            var text = RemoteStatus.Line();
            // An empty line is the signal for no status, and it hides both the line and the check
            // button.
            bool show = text.Length > 0;
            // Visibility and sibling order change only on a transition, so steady frames do not
            // reorder the root's children each time.
            if (devLine.gameObject.activeSelf != show)
            {
                devLine.gameObject.SetActive(show);
                if (show)
                    devLine.transform.SetAsLastSibling();     //  above the screen, under the check button
                if (devCheck != null)
                {
                    // The button follows the line's visibility and is moved last after it, so it
                    // always draws above the line.
                    devCheck.gameObject.SetActive(show);
                    if (show)
                        devCheck.transform.SetAsLastSibling();    //  above the status it belongs to
                }
            }
            // Text is assigned only while shown, so a hidden line keeps its last text until a
            // non-empty status replaces it.
            if (show)
                devLine.text = text;
        }
        //
        //  The wide card with every bonus row, and the cursor card for the attribute cells.
        //
        void BuildAttrBox()
        {
            // The card sits 194 units below the top of topInfoGroup, which is the fixed part
            // SizeBonusPanel adds to the group's height.
            attrFull = UiKit.Rect(UiKit.Go("AttrsFull", topInfoGroup), new Vector2(0f, 1f),
                                  new Vector2(0f, -194f), new Vector2(440f, 400f), new Vector2(0f, 1f));
            UiKit.Rect(UiKit.Text(attrFull, "BonusTitle", L.Id("ui.tree.character-bonuses", "Character bonuses"),
                                  18f, RefinedUI.Gold, TextAlignmentOptions.Left, false).gameObject,
                       new Vector2(0f, 1f), new Vector2(20f, -10f), new Vector2(380f, 30f), new Vector2(0f, 1f));
            // Clearing the pool here means EnsureRow builds fresh rows under the bonusContent
            // created below rather than reusing any earlier entries.
            bonusRows.Clear();
            //  The rows fill the scroll region
            GameObject viewport = UiKit.Go("BonusViewport", attrFull);
            UiKit.Stretch(viewport, 20f, 30f, 44f, 16f);
            // The mask clips rows to the viewport, and the clear raycast-target Image gives the
            // ScrollRect a hit surface for drags and the wheel over empty space between rows.
            viewport.AddComponent<RectMask2D>();
            Graphic vImg = viewport.AddComponent<Image>();
            vImg.color = Color.clear;
            vImg.raycastTarget = true;
            bonusContent = UiKit.Go("BonusContent", viewport.transform).GetComponent<RectTransform>();
            // Content stretches across the top with a top-left pivot and zero size, so rows are
            // placed at negative y going down from the top edge.
            bonusContent.anchorMin = new Vector2(0f, 1f);
            bonusContent.anchorMax = new Vector2(1f, 1f);
            bonusContent.pivot = new Vector2(0f, 1f);
            bonusContent.anchoredPosition = Vector2.zero;
            bonusContent.sizeDelta = Vector2.zero;
            bonusScroll = attrFull.gameObject.AddComponent<ScrollRect>();
            bonusScroll.viewport = viewport.GetComponent<RectTransform>();
            bonusScroll.content = bonusContent;
            bonusScroll.horizontal = false;
            bonusScroll.vertical = true;
            // Clamped movement stops the list at its ends with no elastic overshoot.
            bonusScroll.movementType = ScrollRect.MovementType.Clamped;
            UiKit.Wheel(bonusScroll, 80f);
            Image scrollTrack = UiKit.Image(attrFull, "ScrollTrack", UiKit.White, Hex("#172126"));
            scrollTrack.preserveAspect = false;
            RectTransform trackRt = scrollTrack.rectTransform;
            trackRt.anchorMin = new Vector2(1f, 0f);
            trackRt.anchorMax = new Vector2(1f, 1f);
            trackRt.offsetMin = new Vector2(-15f, 16f);   //  the viewport's own bottom and top gaps
            trackRt.offsetMax = new Vector2(-10f, -44f);
            Image scrollHandle = UiKit.Image(scrollTrack.transform, "Handle", RefinedUI.ExperienceFill, Color.white);
            scrollHandle.preserveAspect = false;
            scrollHandle.raycastTarget = true;
            UiKit.Stretch(scrollHandle.gameObject);
            Scrollbar sb = scrollTrack.gameObject.AddComponent<Scrollbar>();
            sb.handleRect = scrollHandle.rectTransform;
            sb.targetGraphic = scrollHandle;
            // BottomToTop matches the ScrollRect's vertical normalized position, where 1 is the
            // top of the content.
            sb.direction = Scrollbar.Direction.BottomToTop;
            bonusScroll.verticalScrollbar = sb;
            // AutoHide keeps the track hidden while every row fits in the viewport.
            bonusScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            attrFull.gameObject.SetActive(false);

            //  The cursor card for the attribute cells, placed near this screen's own cells.
            attrTip = TipShell(root.transform, "AttrTip", 430f, out attrTipTitle);
            // Anchoring and pivoting the card at the bottom-left means its anchoredPosition is
            // counted from the root's bottom-left, the same frame ShowAttrTip builds by
            // subtracting rootRect.rect.min.
            attrTip.anchorMax = attrTip.anchorMin = new Vector2(0f, 0f);
            attrTip.pivot = new Vector2(0f, 0f);
            attrTipIcon = UiKit.Image(attrTip, "Icon",
                                      UiKit.Attr("icon-intelligence", AttrScale, null, 4f), Color.white);
            float headH = HeadH;
            UiKit.Rect(attrTipIcon.gameObject, new Vector2(0f, 1f),
                       new Vector2(S(26f), -(headH * HeadBgY + S(6f))),
                       new Vector2(S(30f), S(30f)), new Vector2(0f, 1f));
            attrTipPer = UiKit.Text(attrTip, "Per", L.Id("ui.tree.per-point", "Per point"), 13f, TipDimC,
                                    TextAlignmentOptions.TopLeft, false);
            attrTipText = UiKit.Text(attrTip, "Text", "", 15f, TipTextC,
                                     TextAlignmentOptions.TopLeft, false);
            attrTipDmg = UiKit.Text(attrTip, "Dmg", "", 15f, TipTextC,
                                    TextAlignmentOptions.TopLeft, false);
            attrTipArms = UiKit.Text(attrTip, "Arms", "", 14f, TipDimC,
                                     TextAlignmentOptions.TopLeft, false);
            // The icon and card stay hidden until ShowAttrTip fills and places them.
            attrTipIcon.gameObject.SetActive(false);
            attrTip.gameObject.SetActive(false);
        }
        //
        //  What a point of this attribute grants, each with what the current points come to.
        //
        string AttrWorth(Stat st)
        {
            // Wraps the value reached at the current points in smaller, dimmed parentheses after
            // each grant.
            string Now(string v) => "<size=85%><color=#8E8470>(" + v + ")</color></size>";
            // With no bound sheet, points count as 0, so every bracketed total shows the grant at
            // zero points.
            float points = bound != null ? bound.Stats.Get(st) : 0f;
            var parts = new List<string>();
            // Example: a grant with per 0.5 from this attribute, at 10 points, reads its per-point
            // text followed by GrantNumber of 5. An attribute with no grants returns an empty
            // string.
            foreach (var g in StatText.AttrGrants)
                if (g.attr == st)
                    parts.Add(StatText.DescribeRich(g.damage, g.coef, "#c9dca8", "#c9dca8") + " " + Now(StatText.GrantNumber(g.damage, points * g.coef)));
            return string.Join("\n", parts);
        }
        //
        //  The attribute's damage: the skill multiplier of the weapon it leads alone, now,
        //  from 0.40 with none to 1.00 at 300 points; then, for the weapons it shares with
        //  another attribute, the average those weapons take.
        //
        string AttrDamageLine(Stat st)
        {
            var s = bound?.Stats;
            // A fixed culture keeps the multipliers formatted the same way whatever the player's
            // own locale.
            var ru = System.Globalization.CultureInfo.InvariantCulture;
            string N(float v) => v.ToString("0.00", ru);
            // A null other asks for the weapon this attribute leads alone; Centre falls back to
            // 0.4 when there is no sheet or no such weapon.
            float own = Centre(s, st, null);
            string line = L.Id("ui.tree.raises-the-skill-multiplier-of",
                               "Raises the skill multiplier of its own weapon") +
                ": <b><color=#c9dca8><size=115%>" + N(own) + "</size></color></b> " +
                "<size=85%><color=#8E8470>(" + string.Format(L.Id("ui.tree.0-40-with-no-attribute",
                               "0.40 with no attribute, 1.00 at {0} points"), 300f.ToString("0", ru)) + ")</color></size>";
            var joint = new List<string>();
            // Each other attribute adds an entry only when some weapon pairs it with this one, so
            // the second line appears only when at least one pair exists.
            foreach (var o in new[] { Stat.AttrStrength, Stat.AttrDexterity, Stat.AttrIntelligence })
            {
                if (o == st) continue;
                if (SkillOf(st, o) == null) continue;
                joint.Add(string.Format(L.Id("ui.tree.attr-with", "with {0} {1}"),
                                  AttrTitle(o), "<color=#c9dca8>" + N(Centre(s, st, o)) + "</color>"));
            }
            if (joint.Count > 0)
                line += "\n<size=85%><color=#8E8470>" +
                    string.Format(L.Id("ui.tree.attr-two-average",
                                  "Weapons of two attributes take the average of both: {0}"), string.Join(", ", joint)) + "</color></size>";
            return line;
        }
        //
        //  The first skill whose weapon takes this attribute alone, or this attribute
        //  paired with the other one, in either order.
        //
        static Skills.SkillType? SkillOf(Stat st, Stat? other)
        {
            // Order matters: when several skills match, the one earliest in this list is returned.
            foreach (var t in new[]
            {
                Skills.SkillType.Clubs, Skills.SkillType.Bows, Skills.SkillType.ElementalMagic,
                Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Knives,
                Skills.SkillType.Pickaxes, Skills.SkillType.Unarmed, Skills.SkillType.BloodMagic,
                Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Crossbows
            })
            {
                // A skill with no primary attribute is skipped; for a paired query the secondary
                // must equal the other attribute, in either slot.
                StatText.AttrsFor(t, out var p, out var s);
                if (p == null) continue;
                // Example: Strength with other Dexterity matches a weapon whose attributes are
                // (Strength, Dexterity) or (Dexterity, Strength); Strength with null matches only
                // a weapon led by Strength with no secondary.
                if (other != null
                    ? ((p == st && s == other) || (p == other && s == st))
                    : (p == st && s == null))
                    return t;
            }
            return null;
        }
        //  The raw multiplier the weapon rule holds right now: 0.4..1.0 from the weapon's
        //  school of the sheet.
        static float Centre(StatSet s, Stat st, Stat? other)
        {
            var t = SkillOf(st, other);
            // Either missing piece gives the bottom value 0.4 rather than calling SkillCenter.
            return s == null || t == null ? 0.4f : StatText.SkillCenter(t.Value, s);
        }
        //  The attribute's name, as the sheet currently shows it.
        static string AttrTitle(Stat st) => StatText.Seen(st) switch
        {
            Stat.AttrFerocity => L.Id("charsheet.attr.ferocity", "Ferocity"),
            Stat.AttrPrescience => L.Id("charsheet.attr.prescience", "Prescience"),
            Stat.AttrAugury => L.Id("charsheet.attr.augury", "Augury"),
            _ => st switch
            {
                Stat.AttrDexterity => L.Id("ui.tree.dexterity", "Dexterity"),
                Stat.AttrStrength => L.Id("ui.tree.strength", "Strength"),
                _ => L.Id("ui.tree.intelligence", "Intelligence"),
            },
        };
        //
        //  The weapons whose damage follows the attribute.
        //
        static string AttrArms(Stat st) => st switch
        {
            Stat.AttrDexterity => L.Id("ui.tree.bows-fists-axes-spears-crossbows", "bows, fists, axes, spears, crossbows, knives"),
            Stat.AttrStrength => L.Id("ui.tree.attr-arms.might", "clubs, pickaxes, swords, polearms, scepters, axes, spears, crossbows"),
            _ => L.Id("ui.tree.attr-arms.spirit", "staves, bombs, swords, polearms, scepters, knives"),
        };
        //
        //  Each line takes the height its wrap needs; the card grows to hold the four.
        //
        void LayoutAttrTip()
        {
            float headH = HeadH;
            float pad = S(30f);
            float padR = S(30f);
            // Text width is the fixed 430-wide card less both side pads.
            float w = 430f - pad - padR;
            // The first line starts just below the header height, and each Line call moves y down
            // by its height plus a gap.
            float y = headH + S(+14f);
            void Line(TextMeshProUGUI t, float gap)
            {
                // A line never measures shorter than S(16), so an empty text still keeps a row of
                // space.
                float h = Mathf.Max(S(16f), t.GetPreferredValues(t.text, w, 0f).y);
                Place(t.rectTransform, pad, -y, w, h, new Vector2(0f, 1f));
                y += h + gap;
            }
            //  The attribute name, centred in the header strip.
            float headerSlot = headH * HeadBgH;

            float headerH = attrTipTitle.GetPreferredValues(attrTipTitle.text, 326.8f, 0).y;
            // With a top-centre pivot, an x of 215 sits at the middle of the 430-wide card; the
            // vertical offset adds half of the slot left over after the title's measured height.
            Place(attrTipTitle.rectTransform, 215f, -(headH * HeadBgY + (headerSlot - headerH) / 2f), 326.8f - S(24f), headerH, new Vector2(.5f, 1f));
            // These calls must run in this order, since each one places its text at the y the one
            // before it left.
            Line(attrTipPer, S(+6f));
            Line(attrTipText, S(+10f));
            Line(attrTipDmg, S(+6f));
            Line(attrTipArms, S(+4f));
            // The card's height is the final y plus a bottom margin, so it grows with however far
            // the wrapped texts reach.
            attrTip.sizeDelta = new Vector2(430f, y + S(16f));
        }
        //  The card for the hovered cell. A second cell takes the card over from the
        //  first, closing the first one's highlight.
        void ShowAttrTip(int i)
        {
            // A pending close on a different cell is carried out now; a pending close on this same
            // cell is simply cancelled by the reset below.
            if (attrTipLeaving >= 0 && attrTipLeaving != i) CloseAttrTip(attrTipLeaving);
            attrTipLeaving = -1;
            var c = attrCells[i];
            c.bg.color = CellHover;
            c.icon.gameObject.SetActive(true);
            c.name.color = CellNameHover;
            attrTip.gameObject.SetActive(true);
            attrTip.SetAsLastSibling();
            attrTipIcon.gameObject.SetActive(true);
            attrTipIcon.sprite = AttrLook.TipIcon(StatText.Seen(c.st), AttrScale);
            attrTipTitle.text = c.name.text;
            var seen = StatText.Seen(c.st);
            // When the sheet shows this attribute under another stat, that stat's summary replaces
            // the per-point grants.
            attrTipText.text = Wiki.Mark(seen != c.st
                ? StatText.AttributeSummary(seen)
                : AttrWorth(c.st));
            attrTipDmg.text = Wiki.Mark(AttrDamageLine(c.st));
            attrTipArms.text = Wiki.Mark(AttrArms(c.st));
            // Layout runs after every text is set because it measures their preferred heights, and
            // it must run before the position step reads attrTip.sizeDelta.
            LayoutAttrTip();
            Dress(attrTipText);
            Dress(attrTipDmg);
            Dress(attrTipArms);
            var cell = c.bg.rectTransform.rect;
            // The cell's min corner goes from world space to screen space and then into root-local
            // space, with a null camera on both calls.
            var wtl = c.bg.rectTransform.TransformPoint(new Vector3(cell.xMin, cell.yMin, 0f));
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect,
                RectTransformUtility.WorldToScreenPoint(null, wtl), null, out var tl);
            var root = rootRect.rect.size;
            // The preferred spot puts the card's bottom edge its own height plus 4 below that
            // corner, in the frame counted from the root's bottom-left.
            Vector2 below = (tl - rootRect.rect.min) + new Vector2(0f, -(attrTip.sizeDelta.y + 4f));
            //  The cell's opposite corner, so the card keeps clear of the whole cell.
            var wbr = c.bg.rectTransform.TransformPoint(new Vector3(cell.xMax, cell.yMax, 0f));
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect,
                RectTransformUtility.WorldToScreenPoint(null, wbr), null, out var br);
            // The box spans both converted corners, so the whole cell counts as ground the card
            // should keep clear of.
            Rect rootBox = Rect.MinMaxRect(tl.x, tl.y, br.x, br.y);
            rootBox.position -= rootRect.rect.min;      //  the shared frame counts from the bottom left
            // TipSurface.Clear takes the preferred card rectangle, the cell box, the root inset by
            // 8 on each side, and a margin of 4; its result's position becomes the card's anchored
            // position.
            Rect safe = TipSurface.Clear(
                new Rect(below, attrTip.sizeDelta), rootBox,
                new Rect(8f, 8f, root.x - 16f, root.y - 16f), 4f);
            attrTip.anchoredPosition = safe.position;
            TipSurface.Mark(attrTip, TipSurface.Readable);
        }
        //  Leaving waits for the pointer to really be gone, off the card as well as off
        //  the cell, and a second arrival cancels it. Moving between the two keeps the
        //  card with nothing between the ticks to wait for, so there is no gap to miss.
        void HideAttrTip(int i) => attrTipLeaving = i;
        void CloseAttrTip(int i)
        {
            // Restores the cell's resting colours, hides its icon, and closes the card along with
            // any wiki tip opened from it.
            var c = attrCells[i];
            c.bg.color = CellBg;
            c.icon.gameObject.SetActive(false);
            c.name.color = CellName;
            attrTip.gameObject.SetActive(false);
            HideWikiTip();
            // Clearing the pending index stops TickAttrTip from closing the same cell twice.
            attrTipLeaving = -1;
        }
        void TickAttrTip()
        {
            int i = attrTipLeaving;
            // The range check also covers an index left over after attrCells has shrunk.
            if (i < 0 || i >= attrCells.Count) return;
            var p = (Vector2)Input.mousePosition;
            // The pointer over the card or over the cell keeps the close pending, to be checked
            // again on the next tick.
            if (RectTransformUtility.RectangleContainsScreenPoint(attrTip, p, null)) return;
            if (RectTransformUtility.RectangleContainsScreenPoint(attrCells[i].bg.rectTransform, p, null))
                return;
            CloseAttrTip(i);
        }

        //  Folds the card away or opens it: the window is taller, and every row is wider.
        void ToggleAttrs()
        {
            // RefreshAttrs runs after the flag flips, so the rebuilt rows and sizes follow the new
            // state.
            attrOpen = !attrOpen;
            RefreshAttrs();
            if (attrOpen && bonusScroll != null)
            {
                // On opening, any leftover scroll inertia is stopped and the list jumps back to
                // its top.
                bonusScroll.StopMovement();
                bonusContent.anchoredPosition = Vector2.zero;
            }
        }

        //  One row: the label wraps in the width left beside its value, when there is
        //  one, and the row's height moves the cursor below.
        void BonusRow(int index, string label, string value, Color color,
                      ref float y, float width, bool zebra)
        {
            // Rows are pooled, so every field is set again here, including colour and font size
            // left over from a heading that used the same index.
            var row = EnsureRow(index);
            row.label.gameObject.SetActive(true);
            row.value.gameObject.SetActive(value.Length > 0);
            row.label.text = Wiki.Mark(label);
            row.label.color = TipTextC;
            row.label.fontSize = 16f;
            row.value.text = value;
            row.value.color = color;
            // Example: with width 380 and a value measuring 56, valueW is the larger of
            // PlaqueDesignH and 60; if that is 60, labelW is 380 − 76 = 304, the label sits at x 6
            // with width 298, and the value takes the right-hand 60.
            float valueW = value.Length > 0
                ? Mathf.Max(PlaqueDesignH, row.value.GetPreferredValues(value).x + 4f) : 0f;
            float labelW = width - (valueW > 0 ? valueW + 16f : 0f);
            // A row is at least 22 tall, or taller when the label wraps within labelW.
            float h = Mathf.Max(22f, row.label.GetPreferredValues(row.label.text, labelW, 0f).y + 2f);
            UiKit.Rect(row.label.gameObject, new Vector2(0f, 1f), new Vector2(6f, -y),
                new Vector2(labelW - 6f, h), new Vector2(0f, 1f));
            UiKit.Rect(row.value.gameObject, new Vector2(0f, 1f), new Vector2(width - valueW, -y),
                new Vector2(valueW, h), new Vector2(0f, 1f));
            row.bg.gameObject.SetActive(zebra);
            if (zebra)
            {
                row.bg.color = ZebraC;
                // The zebra band reaches 2 above and 2 below the row, so neighbouring bands and
                // rows keep a 1-unit gap given the 5 the cursor advances.
                UiKit.Rect(row.bg.gameObject, new Vector2(0f, 1f), new Vector2(0f, -(y - 2f)),
                           new Vector2(width, h + 4f), new Vector2(0f, 1f));
            }
            Dress(row.label);
            y += h + 5f;
        }
        //  A subheading: the title in gold, its count on the right, and a faint rule
        //  under both.
        void BonusHeading(int index, string title, int count, ref float y, float width)
        {
            // Headings reuse the same pooled rows as bonus lines, with the background turned into
            // a thin rule.
            var row = EnsureRow(index);
            row.label.gameObject.SetActive(true);
            row.value.gameObject.SetActive(true);
            row.label.text = title;
            row.label.color = RefinedUI.Gold;
            row.label.fontSize = 15f;
            row.value.text = count.ToString();
            row.value.color = RefinedUI.Muted;
            // The title takes all but the right 40 units, where the count is placed.
            UiKit.Rect(row.label.gameObject, new Vector2(0f, 1f), new Vector2(0f, -y),
                new Vector2(width - 40f, 22f), new Vector2(0f, 1f));
            UiKit.Rect(row.value.gameObject, new Vector2(0f, 1f), new Vector2(width - 40f, -y),
                new Vector2(40f, 22f), new Vector2(0f, 1f));
            row.bg.gameObject.SetActive(true);
            row.bg.color = new Color(RefinedUI.Gold.r, RefinedUI.Gold.g, RefinedUI.Gold.b, 0.22f);
            // A 1-high rule at y + 21 sits along the foot of the 22-high label, and the cursor
            // advances a fixed 28.
            UiKit.Rect(row.bg.gameObject, new Vector2(0f, 1f), new Vector2(0f, -(y + 21f)),
                new Vector2(width, 1f), new Vector2(0f, 1f));
            y += 28f;
        }
        //  Grows the row list to hold the index the caller needs.
        (Image bg, TextMeshProUGUI label, TextMeshProUGUI value) EnsureRow(int index)
        {
            // Builds only as many rows as are missing, so a call for index 5 on a pool of 3
            // creates rows 3, 4 and 5 and never removes any.
            while (bonusRows.Count <= index)
            {
                // The background is created before its texts, so it draws beneath them.
                Image bg = UiKit.Image(bonusContent, "BonusBg", UiKit.White, ZebraC);
                bg.preserveAspect = false;
                bg.raycastTarget = false;
                TextMeshProUGUI label = UiKit.Text(bonusContent, "BonusLabel", "", 16, TipTextC, TextAlignmentOptions.TopLeft, false);
                TextMeshProUGUI value = UiKit.Text(bonusContent, "BonusValue", "", 16, RefinedUI.Good, TextAlignmentOptions.TopRight, false);
                label.raycastTarget = true;
                value.raycastTarget = true;
                bonusRows.Add((bg, label, value));
            }
            return bonusRows[index];
        }
        //  The headings in their order, and the one each stat belongs under, by its
        //  tags, with weapon tags under Offence.
        static string[] BonusSectionOrder => new[]
        {
            L.Id("ui.tree.body", "Body"), L.Id("ui.tree.offence", "Offence"), L.Id("ui.tree.elements-ailments", "Elements & Ailments"),
            L.Id("ui.tree.defence", "Defence"), L.Id("ui.tree.movement", "Movement"), L.Id("ui.tree.crafting", "Crafting"),
            L.Id("ui.tree.gathering", "Gathering"), L.Id("ui.tree.other", "Other"),
        };
        static string BonusSection(Stat s)
        {
            var tags = StatText.Tags(s);
            // Sections are tried in BonusSectionTags order, so a stat whose tags appear under two
            // sections lands under the earlier one, whatever order its own tags come in.
            foreach (var section in BonusSectionTags)
                foreach (var w in section.Item3)
                    foreach (var t in tags)
                        if (t == w)
                            return L.Id("ui.tree.section." + section.Item1, section.Item2);
            // Tags beginning with "weapon-" fall under Offence only when no section tag matched
            // first; anything else goes under Other.
            foreach (var t in tags)
                if (t.StartsWith("weapon-"))
                    return L.Id("ui.tree.section.offence", "Offence");
            return L.Id("ui.tree.section.other", "Other");
        }

        //  Sizes the bonus card from the layout the screen's size gives, and the group
        //  above it to hold the card when it is open. In craft mode the crafting header
        //  takes over.
        void SizeBonusPanel()
        {
            if (topInfoGroup == null) return;
            // Craft mode hands the sizing to CraftHeader and leaves the bonus card as it was.
            if (craftMode) { CraftHeader(); return; }
            var info = UnifiedInfoLayout.For(rootRect.rect.width, rootRect.rect.height, UiKit.BarScale);
            if (attrFull != null)
                attrFull.sizeDelta = new Vector2(440f, info.BodyHeight);
            // The group holds its fixed 194-unit top plus the card's body height only while the
            // card is open, matching the card's own -194 offset.
            topInfoGroup.sizeDelta = new Vector2(440f, 194f + (attrOpen ? info.BodyHeight : 0f));
        }
        internal System.Collections.Generic.List<string> BonusLinesForTest()
        {
            // This leaves the card open and the rows rebuilt, then collects each visible row as
            // "label | value", with an empty value part when a row has no value text object.
            attrOpen = true;
            RefreshAttrs();
            var lines = new System.Collections.Generic.List<string>();
            foreach (var r in bonusRows)
                if (r.label != null && r.label.gameObject.activeSelf)
                    lines.Add(r.label.text + " | " + (r.value != null ? r.value.text : ""));
            return lines;
        }
    }
}
