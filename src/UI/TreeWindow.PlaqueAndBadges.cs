/*
 * Builds the skill-tree points plaque, its hover panel listing where points come from, and the arc
 * of class badges with their tooltip. BuildPlaque creates a hidden four-card panel and keeps each
 * card's texts in helpRows; ShowPointsInfo fills them by index every time the help icon is
 * hovered, so the cards must be built first and stay in the order levels, bosses, dungeons, runes.
 * BuildBadges stores one (icon, fill, def) entry per shown class in badges, which RefreshBadges
 * and ShowBadgeTip then read. Both tooltips are positioned the same way: a world point is turned
 * into a screen point, then into a local point in rootRect, shifted to a bottom-left origin and
 * clamped to the screen.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using PathOfSelnotix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        private void BuildPlaque()
        {
            // When the plaques were docked elsewhere, both old objects are destroyed and the flag
            // is cleared, so a rebuild does not leave a second copy on screen.
            if (plaquesDocked) { if (plaque != null) Destroy(plaque.gameObject); if (classPlaque != null) Destroy(classPlaque.gameObject); plaquesDocked = false; }
            BuildClassPlaque();
            plaque = PointsFrame(content, "Plaque", Pq(PlaqueDesignW), Pq(PlaqueDesignH), 0.6f);
            // Centre anchors and pivot make PlaqueY a plain vertical offset from the middle of
            // content.
            plaque.anchorMax = plaque.anchorMin = new Vector2(0.5f, 0.5f); plaque.pivot = new Vector2(0.5f, 0.5f); plaque.anchoredPosition = new Vector2(0f, PlaqueY);
            plaqueBig = PtsText(plaque, "Big", 26f, 50f, 110f, CraftButtonHeight, PtsBig, 0.6f, true, TextAlignmentOptions.TopLeft);
            plaqueOf = PtsText(plaque, "Of", 26f, 50f, 110f, 24f, PtsOf, 0.6f, false, TextAlignmentOptions.TopLeft);
            Image help = UiKit.Image(plaque, "Info", UiKit.Pts("help-info-icon", 0.6f, null), Color.white);
            UiKit.Rect(help.gameObject, new Vector2(0f, 1f), new Vector2(Pq(194f), -Pq(20f)), new Vector2(Pq(36f), Pq(36f)), new Vector2(0f, 1f));
            help.raycastTarget = true; plaqueInfo = help;
            // Hovering the help icon calls ShowPointsInfo, and leaving it hides the panel. If
            // nothing is bound yet, ShowPointsInfo returns early and the panel stays hidden.
            HoverShow hi = help.gameObject.AddComponent<HoverShow>(); hi.Enter = ShowPointsInfo; hi.Exit = delegate { pointsInfo.gameObject.SetActive(false); };

            // The panel hangs from root rather than content. Its bottom-left pivot and anchor mean
            // anchoredPosition is measured from the root's bottom-left corner, which is what the
            // placement maths in ShowPointsInfo assumes.
            pointsInfo = RefinedUI.Window(root.transform, "PointsInfo", Hp(620f), Hp(584f), out TextMeshProUGUI hiTitle, L.Id("ui.tree.where-points-come-from", "Where points come from"));
            pointsInfo.anchorMax = pointsInfo.anchorMin = new Vector2(0f, 0f); pointsInfo.pivot = new Vector2(0f, 0f);
            // Exactly four cards are built, and ShowPointsInfo reads helpRows[0] to helpRows[3],
            // so adding a source means changing both places. Each card sits 104 units below the
            // one before it, so r = 2 starts at BuildFrames + 208.
            for (int r = 0; r < 4; r++)
            {
                float y = BuildFrames + r * 104;
                Image card = UiKit.Image(pointsInfo, "Card" + r, UiKit.White, Color.clear);
                card.preserveAspect = false;
                UiKit.Rect(card.gameObject, new Vector2(0f, 1f), new Vector2(Hp(28f), -Hp(y)), new Vector2(Hp(564f), Hp(96f)), new Vector2(0f, 1f));
                // A thin rule between a card and the next.
                if (r < 3) CardRule(card.transform, 96f);

                // The source's icon in front of the text.
                Image icon = UiKit.Image(card.transform, "SourceIcon", IconRegistry.Get("source:source-" + new[] { "levels", "bosses", "dungeons", "runes" }[r]), Color.white);
                icon.preserveAspect = true;
                helpIcons.Add(icon);
                // The rune card uses the monolith map pin when one is loaded and keeps the
                // registry icon otherwise.
                if (r == 3 && MonolithZones.MonolithPin != null) icon.sprite = MonolithZones.MonolithPin;
                UiKit.Rect(icon.gameObject, new Vector2(0f, 0.5f), new Vector2(Hp(28f), 0f), new Vector2(Hp(50f), Hp(60f)), null);
                TextMeshProUGUI title = PtsText(card.transform, "Title", PlaqueDesignH, 25f, 245f, 21f, RowTitle, HelpScale, true, TextAlignmentOptions.TopLeft);
                TextMeshProUGUI value = PtsText(card.transform, "Value", 248f, 25f, 300f, 21f, PtsBig, HelpScale, true, TextAlignmentOptions.TopRight);
                TextMeshProUGUI l2 = PtsText(card.transform, "L2", PlaqueDesignH, 49f, 472f, 16f, RowL2, HelpScale, false, TextAlignmentOptions.TopLeft);
                TextMeshProUGUI l3 = PtsText(card.transform, "L3", PlaqueDesignH, 77f, 472f, 14f, RowL3, HelpScale, false, TextAlignmentOptions.TopLeft);
                // L2 gets a 30-unit box, room for a second line at 14 units.
                l2.rectTransform.sizeDelta = new Vector2(Hp(472f), Hp(30f)); l2.fontSize = Hp(14f); l3.fontSize = Hp(12f);
                // L3 shrinks from 12 to 10 units instead of wrapping, so a long count line stays
                // on one row.
                l3.enableAutoSizing = true; l3.fontSizeMin = Hp(10f); l3.fontSizeMax = Hp(12f); l3.textWrappingMode = TextWrappingModes.NoWrap;
                // The tuple order (title, value, L2, L3) is the order ShowPointsInfo takes the
                // rows apart in.
                helpRows.Add((title, value, l2, l3));
                // The boss and dungeon cards carry the icons of their own sources.
                if (r == 1 || r == 2) BuildSourceStrip(card.transform, r == 1, l3);
            }
            helpFree = PtsText(pointsInfo, "Free", 28f, 555f, 560f, ZoomSpeed, PtsNum, HelpScale, true, TextAlignmentOptions.TopLeft);
            // The penalty line wraps inside a 48-unit box. It is shown only when a penalty
            // applies, and the panel grows taller to make room for it.
            helpPenalty = PtsText(pointsInfo, "Penalty", 28f, 600f, 560f, 16f, PenaltyC, HelpScale, true, TextAlignmentOptions.TopLeft);
            helpPenalty.textWrappingMode = TextWrappingModes.Normal;
            helpPenalty.rectTransform.sizeDelta = new Vector2(Hp(564f), Hp(48f));
            // The group stops the panel from taking pointer events, even where it overlaps the
            // help icon that opens it.
            CanvasGroup cg = pointsInfo.gameObject.AddComponent<CanvasGroup>(); cg.blocksRaycasts = false; cg.interactable = false;
            pointsInfo.gameObject.SetActive(false);
        }

        // Badges are spread around the bottom of the ring over at most 170 degrees.
        private static float Step() { return Mathf.Min(BadgeStep, 170f / Mathf.Max(1, Subclasses.Shown.Count - 1)); }
        /// <summary>
        /// Badges are centred on 270 degrees, the bottom of the ring. With three badges the step is
        /// min(BadgeStep, 85), giving angles of 270 − step, 270 and 270 + step. A single badge sits
        /// at exactly 270.
        /// </summary>
        private static float BadgeAngle(int i) { return 270f + (i - (Subclasses.Shown.Count - 1) / 2f) * Step(); }

        private void BuildBadges()
        {
            // A null entry in Subclasses.Shown becomes an empty, faded slot with no icon, no
            // progress bar and no hover.
            for (int i = 0; i < Subclasses.Shown.Count; i++)
            {
                Subclasses.Def d = Subclasses.Shown[i];
                GameObject go = UiKit.Go("Badge" + i, content);
                UiKit.Rect(go, new Vector2(0.5f, 0.5f), P(BadgeR, BadgeAngle(i)), new Vector2(BadgeSize, BadgeSize));

                UiKit.Stretch(UiKit.Image(go.transform, "Bg", UiKit.Badge("bg"), d != null ? Color.white : new Color(1, 1, 1, PlaqueMinScale)).gameObject);
                Image icon = null, fill = null;
                Sprite art = d != null ? UiKit.Badge(d.Icon) : null;
                if (art != null) { icon = UiKit.Image(go.transform, "Icon", art, Color.white); UiKit.Stretch(icon.gameObject); }
                Image frame = UiKit.Image(go.transform, "Frame", UiKit.Badge("frame"), d != null ? Color.white : new Color(1, 1, 1, 0.5f));
                // Only a real class's frame catches the pointer, so empty slots never show a
                // tooltip.
                UiKit.Stretch(frame.gameObject); frame.raycastTarget = d != null;
                if (d != null)
                {
                    UiKit.Stretch(UiKit.Image(go.transform, "Track", UiKit.Badge("track"), Color.white).gameObject);
                    fill = UiKit.Image(go.transform, "Fill", UiKit.Badge("fill"), Color.white, Image.Type.Filled);
                    UiKit.Stretch(fill.gameObject);
                    fill.fillMethod = Image.FillMethod.Horizontal;
                    // The bar art spans 276…748 of the 1024-wide texture; it fills from the left.
                    fill.fillOrigin = 0;
                    // The loop variable is copied because a for loop shares one variable across
                    // its passes; without the copy, every lambda would see the final i.
                    int idx = i;
                    HoverShow hs = frame.gameObject.AddComponent<HoverShow>();
                    hs.Enter = () => ShowBadgeTip(idx); hs.Exit = () => badgeTip.gameObject.SetActive(false);
                    // Clicking a usable class picks it; any other class opens the link instead.
                    hs.Click = () => { if (Subclasses.Usable(d)) PickClass(d); else Link.OpenDiscord("class"); };
                }
                // Empty slots are added too, so badges[i] always matches Shown[i] and
                // BadgeAngle(i).
                badges.Add((icon, fill, d));
            }

            // The size given here is a placeholder; ShowBadgeTip sets the real height each time it
            // opens.
            badgeTip = RefinedUI.Window(root.transform, "BadgeTip", 340f, 160f, out badgeTitle, "");
            badgeTip.anchorMax = badgeTip.anchorMin = new Vector2(0f, 0f); badgeTip.pivot = new Vector2(0f, 0f);
            badgeKind = UiKit.Text(badgeTip, "Kind", "", 13f, TipDimC, TextAlignmentOptions.TopLeft);
            badgeText = UiKit.Text(badgeTip, "Text", "", 14f, TipTextC, TextAlignmentOptions.TopLeft);
            badgeTip.gameObject.SetActive(false);
        }

        /// <summary>
        /// Converts polar coordinates to a point; the constant is π/180, turning degrees into
        /// radians. For example, r = 100 and deg = 270 gives roughly (0, −100), straight down.
        /// </summary>
        private static Vector2 P(float r, float deg) { return new Vector2(r * Mathf.Cos(deg * 0.017453292f), r * Mathf.Sin(deg * 0.017453292f)); }

        private void RefreshBadges()
        {
            foreach ((Image icon, Image fill, Subclasses.Def d) in badges)
            {
                // Empty slots have nothing to show.
                if (d == null) continue;
                int have = Subclasses.Count(d);
                bool got = have >= d.Need;
                // Progress is clamped to 0…1, and Max(1, Need) avoids dividing by zero. A class
                // with Need 0 counts as got straight away.
                float f = Mathf.Clamp01(have / (float)Mathf.Max(1, d.Need));
                // Progress is mapped into the bar's span of the texture. f = 0 gives 276/1024 ≈
                // 0.27, f = 0.5 gives 512/1024 = 0.5, and f = 1 gives 748/1024 ≈ 0.73.
                if (fill != null) fill.fillAmount = (276f + 472f * f) / 1024f;
                // The icon stays greyed until the count reaches Need.
                if (icon != null) icon.color = got ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.90f);
            }
        }

        private void ShowBadgeTip(int i)
        {
            Subclasses.Def d = badges[i].Item3;
            // Empty slots never get a hover, but this guard keeps a direct call on one harmless.
            if (d == null) return;
            int have = Subclasses.Count(d);
            bool got = have >= d.Need;
            badgeTip.gameObject.SetActive(true);
            badgeTip.SetAsLastSibling();
            badgeTitle.text = d.Shown;
            // The kind line adds d.Said only when the class has a Sub.
            badgeKind.text = d.Sub != null ? L.Id("ui.tree.ascendancy-class", "Ascendancy class") + " · " + d.Said : L.Id("ui.tree.ascendancy-class", "Ascendancy class");
            string locked = Subclasses.Locked(d);
            // A locked reason takes precedence over everything else. In that case progress is
            // shown only when Need > 0, and the count is capped, so having 7 of 5 reads "5 / 5".
            // Otherwise an unlocked class says whether its tree is playable yet, and a class still
            // in progress shows have / need.
            badgeText.text = locked != null
                ? (d.Need > 0 ? $"{d.Asked}: <b>{Mathf.Min(have, d.Need)} / {d.Need}</b>\n" : "") + "<color=#8E8470>" + locked + "\n" + L.Id("ui.tree.lmb-open-our-discord", "LMB — open our Discord.") + "</color>"
                : got
                    ? L.Id("ui.tree.class-unlocked-lmb-choose-this", "Class unlocked. LMB — choose this class.") + "\n<color=#8E8470>" + (ClassTrees.Playable(d.Key) ? L.Id("ui.class-tree.badge-open", "LMB — show its tree in the centre of the skill tree.") : L.Id("ui.tree.actually-taking-a-class-is", "Actually taking a class is not in yet; it is coming in a later update.")) + "</color>"
                    : $"{d.Asked}: <b>{have} / {d.Need}</b>\n<color=#8E8470>" + L.Id("ui.tree.lmb-choose-this-class", "LMB — choose this class.") + "</color>";

            // Heights are measured at the inner width, the tooltip width minus both paddings.
            float w = 340f; float pad = S(30f);
            float titleH = badgeTitle.GetPreferredValues(badgeTitle.text, w - pad * 2f, 0f).y;
            float kindH = badgeKind.GetPreferredValues(badgeKind.text, w - pad * 2f, 0f).y;
            float textH = badgeText.GetPreferredValues(badgeText.text, w - pad * 2f, 0f).y;
            Place(badgeTitle.rectTransform, w / 2f, -28f, w - 110f, 48f, new Vector2(0.5f, 0.5f));
            // The title sits at a fixed spot in the header, so the stack below it starts from
            // HeadH rather than from the measured title height.
            titleH = HeadH - pad;
            Place(badgeKind.rectTransform, pad, -(pad + titleH + 2f), w - pad * 2f, kindH, new Vector2(0f, 1f));
            Place(badgeText.rectTransform, pad, -(pad + titleH + 2f + kindH + 8f), w - pad * 2f, textH, new Vector2(0f, 1f));
            // Total height is the padding, header, kind line, a 2-unit and an 8-unit gap, the body
            // and the bottom padding, so the box fits the text exactly.
            badgeTip.sizeDelta = new Vector2(w, pad + titleH + 2f + kindH + 8f + textH + pad);

            // The anchor point is a fixed offset above the badge's centre, taken in content space
            // and then turned into world space.
            Vector3 rim = content.TransformPoint(P(BadgeR, BadgeAngle(i)) + new Vector2(0f, 36.230606f));
            // The camera is null, as for an overlay canvas; the screen point is then read as a
            // local point in rootRect, measured from its centre.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, RectTransformUtility.WorldToScreenPoint(null, rim), null, out Vector2 at);
            Vector2 rs = rootRect.rect.size;
            // Adding half the root size moves the origin to the bottom left, matching the tip's
            // pivot. The tip is then shifted half its width left, to centre it, and 12 units up.
            Vector2 o = at + rs * 0.5f + new Vector2(-w / 2f, 12f);
            // The tip is kept 8 units from the left and right edges.
            o.x = Mathf.Clamp(o.x, 8f, rs.x - w - 8f);
            // Only the top edge is capped, so a tall tip moves down rather than past the top of
            // the screen.
            o.y = Mathf.Min(o.y, rs.y - badgeTip.sizeDelta.y - 8f);
            badgeTip.anchoredPosition = o;
            // The tip surface is marked once and reused on later shows.
            if (badgeTip.GetComponent<TipSurface>() == null) TipSurface.Mark(badgeTip, null);
        }

        /// <summary>
        /// Counts level points for MaxLevel − 1 levels, matching the current value shown as Level −
        /// 1. Max(1, …) keeps the argument at zero or above.
        /// </summary>
        private int LevelPointsMax { get { return Plugin.TreePointsForLevels(Mathf.Max(1, Plugin.MaxLevel.Value) - 1); } }

        /// <summary>
        /// Adds up every source's cap. An unbound window counts no bonus points, and a negative
        /// per-boss setting counts as zero.
        /// </summary>
        private int MaxPoints { get { return LevelPointsMax + (bound?.BonusPoints ?? 0) + Dungeons.BossesTotal * Mathf.Max(0, Plugin.PointsPerBoss.Value) + Dungeons.PointsCap + MaxFourthRow; } }
        private int MaxFourthRow { get { return Monoliths.PointsCap; } }

        private void ShowPointsInfo()
        {
            if (pointsInfo == null || bound == null) return;
            pointsInfo.gameObject.SetActive(true);
            pointsInfo.SetAsLastSibling();
            int perBoss = Plugin.PointsPerBoss.Value;
            int perDungeon = Plugin.PointsPerDungeon.Value;
            (TextMeshProUGUI ti, TextMeshProUGUI va, TextMeshProUGUI l2, TextMeshProUGUI l3) = helpRows[0];
            ti.text = L.Id("ui.tree.levels", "Levels");
            // The levels card shows points earned so far against the most that levels can give.
            va.text = $"{Plugin.TreePointsForLevels(bound.Level - 1)} / {LevelPointsMax}";
            l2.text = string.Format(L.Id("ui.tree.level-points-for-each-level", "Level {0} · points for each level gained."), bound.Level);
            l3.text = L.Id("ui.tree.experience-combat", "Experience: combat only - fighting, killing creatures and bosses.");
            (TextMeshProUGUI ti2, TextMeshProUGUI va2, TextMeshProUGUI l22, TextMeshProUGUI l32) = helpRows[1];
            ti2.text = L.Id("ui.tree.bosses", "Bosses"); va2.text = $"{Dungeons.BossPointsForAll} / {Dungeons.BossesTotal * perBoss}";
            l22.text = string.Format(L.Id("ui.tree.points-for-everyone-on-the", "+{0} points per credited boss victory."), perBoss);
            l32.text = string.Format(L.Id("ui.tree.slain-of", "Slain: {0} of {1}."), Dungeons.BossesSlain, Dungeons.BossesTotal);
            (TextMeshProUGUI ti3, TextMeshProUGUI va3, TextMeshProUGUI l23, TextMeshProUGUI l33) = helpRows[2];
            int dMax = Mathf.Max(0, Plugin.MaxDungeonsCounted.Value);
            // The per-clear figure is at least 1; only a value above 1 switches to the "per N
            // clears" wording.
            int per = Mathf.Max(1, Plugin.DungeonsPerPoint.Value);
            ti3.text = L.Id("ui.tree.dungeons", "Dungeons"); va3.text = $"{Dungeons.PointsForAll} / {Dungeons.PointsCap}";
            l23.text = per > 1 ? string.Format(L.Id("ui.tree.point-to-everyone-on-the-2", "+{0} points per {1} credited dungeon clears."), perDungeon, per) : string.Format(L.Id("ui.tree.point-for-everyone-on-the-3", "+{0} points per credited dungeon clear."), perDungeon);
            // Only showing "counted" when the cap is actually curtailing the count.
            l33.text = (Dungeons.Total == 0 ? L.Id("ui.tree.no-dungeons-in-this-world", "No dungeons in this world yet.") : Dungeons.PerKind > 0 ? string.Format(L.Id("ui.tree.cleared-per-kind", "Cleared: {0} · up to {1} of each kind count."), Dungeons.ClearedHere, Dungeons.PerKind) : (Dungeons.Total > dMax ? string.Format(L.Id("ui.tree.cleared-of-the-first-are", "Cleared: {0} of {1} · the first {2} are counted."), Dungeons.ClearedHere, Dungeons.Total, dMax) : string.Format(L.Id("ui.tree.cleared-of", "Cleared: {0} of {1}."), Dungeons.ClearedHere, Dungeons.Total))) + AllWorlds(Dungeons.Cleared, Dungeons.ClearedHere);

            (TextMeshProUGUI ti4, TextMeshProUGUI va4, TextMeshProUGUI l24, TextMeshProUGUI l34) = helpRows[3];
            // Monolith counts are taken for the bound owner, while InWorld is how many the world
            // holds.
            int per4 = Monoliths.PerStone, cap4 = Monoliths.Cap, mine4 = Monoliths.Count(bound.Owner), world = Monoliths.InWorld;
            ti4.text = L.Id("ui.tree.rune-monoliths", "Rune monoliths");
            va4.text = $"{Monoliths.PointsFor(bound.Owner)} / {Monoliths.PointsCap}";
            // A per-stone value of zero or less means the source is switched off, and the card
            // says so.
            l24.text = per4 <= 0 ? L.Id("ui.tree.turned-off-in-the-server", "Turned off in the server's settings.") : string.Format(L.Id("ui.tree.monolith-everyone", "+{0} points per credited monolith."), per4);
            int here = Monoliths.CountHere(bound.Owner);
            // The "first N count" wording appears only when the world holds more monoliths than
            // the cap. AllWorlds then adds the owner's total against this world's count.
            l34.text = (world > cap4 ? string.Format(L.Id("ui.tree.drained-the-world-holds-the", "Drained: {0} · the world holds {1}, the first {2} count."), here, world, cap4) : string.Format(L.Id("ui.tree.drained-of-in-the-world", "Drained: {0} of {1} in the world."), here, world)) + AllWorlds(mine4, here);

            // Free points never show below zero. The starts figure shows GatesAfterPending against
            // the larger of GateLimit and itself, so with 3 pending and a limit of 2 it reads "3 /
            // 3". The bonus part appears only when there are bonus points.
            helpFree.text = string.Format(L.Id("ui.tree.free", "Free {0}"), Mathf.Max(0, bound.AvailablePoints))
                          + $"  ·  {L.Id("ui.tree.starts", "Starts")} {GatesAfterPending()} / {Mathf.Max(bound.GateLimit, GatesAfterPending())}"
                          + (bound.BonusPoints > 0 ? "  ·  " + string.Format(L.Id("ui.tree.granted-separately", "granted separately {0}"), bound.BonusPoints) : "");
            // Dress is applied to the second and third lines of every card, after their texts are
            // set.
            foreach ((TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI, TextMeshProUGUI) h in helpRows) { Dress(h.Item3); Dress(h.Item4); }
            RefreshBossStrip();
            BiomeSourceIcons();
            // TickXpPenalty(true) updates penaltyShare, which the next lines read.
            TickXpPenalty(true);
            // A share just under 1 is treated as no penalty. The shown percentage is rounded, so a
            // share of 0.8 reads −20%.
            bool penalised = penaltyShare < 0.995f;
            helpPenalty.gameObject.SetActive(penalised);
            if (penalised) helpPenalty.text = string.Format(L.Id("ui.tree.xp-penalty", "Your level is too high for this biome, so you get less experience: -{0}%."), Mathf.RoundToInt((1f - penaltyShare) * 100f));
            // Taller only when the penalty line shows.
            pointsInfo.sizeDelta = new Vector2(pointsInfo.sizeDelta.x, Hp(penalised ? 640 : 584));
            // When the panel can be docked below the plaque, that placement wins and the floating
            // maths is skipped.
            if (PlaceBelowDocked(pointsInfo, plaque, Hp(310f))) return;
            // Otherwise it floats centred above the plaque.
            Vector3 rim = plaque.TransformPoint(new Vector3(0f, Pq(112f) / 2f, 0f));
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, RectTransformUtility.WorldToScreenPoint(null, rim), null, out Vector2 at);
            Vector2 rs = rootRect.rect.size;
            // Shifting left by Hp(310), half the panel's 620 width, centres the panel on that
            // point.
            Vector2 o = at + rs * 0.5f + new Vector2(-Hp(310f), Pq(ZoomSpeed));
            o.x = Mathf.Clamp(o.x, 8f, rs.x - Hp(620f) - 8f);
            // Only the top is capped, as with the badge tip.
            o.y = Mathf.Min(o.y, rs.y - pointsInfo.rect.height - 8f);
            pointsInfo.anchoredPosition = o;
        }

        // The world's boss list plus the mod's own bosses.
        private static (string, string)[] OwnBosses((string, string)[] world)
        {
            // The world's list is copied, so the caller's array is left unchanged.
            List<(string, string)> v = new List<(string, string)>(world)
            {
                ("defeated_mistmother", "boss-" + BossRoster.MistMother.Id),
            };
            // Each monolith boss adds its defeat key and its icon name to the list.
            foreach (MonolithBoss.Def m in MonolithBoss.All) v.Add((m.DefeatKey, "boss-" + m.Roster.Id));
            return v.ToArray();
        }

        // Our own source icon if there is one, else the map icon.
        private static Sprite SourceArt(string icon)
        {
            // A source icon registered under this name wins; otherwise the map icon of the same
            // name is used.
            return IconRegistry.Maybe("source:src-" + icon) ?? IconRegistry.Get("map:" + icon);
        }

        // A thin line under the card, as wide as the card.
        private void CardRule(Transform card, float height)
        {
            Image a = UiKit.Image(card, "Accent", UiKit.White, RowAccent);
            a.preserveAspect = false;
            a.raycastTarget = false;
            // The line sits 4 units below the card's height and is at least 1 unit thick after
            // scaling.
            UiKit.Rect(a.gameObject, new Vector2(0f, 1f), new Vector2(0f, -Hp(height + 4f)), new Vector2(Hp(564f), Mathf.Max(1f, Hp(1f))), new Vector2(0f, 1f));
        }

        // The source icons at the right end of the card, each with a hidden red cross.
        private void BuildSourceStrip(Transform card, bool bosses, TextMeshProUGUI l3)
        {
            int n = bosses ? BossIcons.Length : DungeonIcons.Length;
            // Icons are spaced 30 units apart and end at the card's right edge, 564. With six
            // icons, x0 = 384 and the icons start at 384, 414 and so on up to 534. L3 is then
            // narrowed to stop 8 units before the strip.
            float x0 = 564f - n * 30f;
            l3.rectTransform.sizeDelta = new Vector2(Hp(x0 - PlaqueDesignH - 8f), l3.rectTransform.sizeDelta.y);
            (bosses ? bossStrip : dungeonStrip).Clear();
            // Clearing the list first keeps a rebuild from adding duplicate entries.
            for (int i = 0; i < n; i++)
            {
                // Boss entries are pairs: the first item is the key kept for matching, the second
                // the icon name.
                string art = bosses ? BossIcons[i].Item2 : DungeonIcons[i];
                Image pic = UiKit.Image(card, "Src" + i, SourceArt(art), Color.white);
                pic.preserveAspect = true; pic.raycastTarget = false;
                UiKit.Rect(pic.gameObject, new Vector2(0f, 1f), new Vector2(Hp(x0 + i * 30f), -Hp(60f)), new Vector2(Hp(26f), Hp(26f)), new Vector2(0f, 1f));
                // The "Slain" holder covers the icon and holds two red bars turned by +45 and −45
                // degrees, which form a cross.
                GameObject bar = UiKit.Go("Slain", pic.transform);
                bar.GetComponent<RectTransform>();
                UiKit.Stretch(bar);
                foreach (float rot in new[] { 45f, -45f })
                {
                    Graphic g = UiKit.Image(bar.transform, "Bar", UiKit.White, new Color(0.86f, 0.16f, 0.12f, 0.95f));
                    g.raycastTarget = false;
                    RectTransform t = g.rectTransform;
                    t.anchorMax = t.anchorMin = new Vector2(0.5f, 0.5f); t.pivot = new Vector2(0.5f, 0.5f);
                    t.sizeDelta = new Vector2(Hp(32.5f), Hp(ArrowMaxScale)); t.anchoredPosition = Vector2.zero;
                    t.localRotation = Quaternion.Euler(0f, 0f, rot);
                }
                // The cross starts hidden.
                bar.SetActive(false);
                // Each entry keeps its picture, cross and key, so the strip can later match a
                // picture to its boss or dungeon.
                if (bosses) bossStrip.Add((pic, bar, BossIcons[i].Item1)); else dungeonStrip.Add((pic, bar, DungeonIcons[i]));
            }
        }

        // The boss whose icon stands for the biome the player is in.
        private static string BossOfBiome(Heightmap.Biome b) => b switch
        {
            Heightmap.Biome.BlackForest => "boss-elder",
            Heightmap.Biome.Mistlands => "boss-queen",
            Heightmap.Biome.Plains => "boss-yagluth",
            Heightmap.Biome.Mountain => "boss-moder",
            Heightmap.Biome.Swamp => "boss-bonemass",
            Heightmap.Biome.DeepNorth => "boss-frozen-king",
            Heightmap.Biome.AshLands => "boss-fader",
            _ => "boss-eikthyr"
        };

        // The dungeon whose icon stands for the biome the player is in; any other biome gives the default.
        private static string DungeonOfBiome(Heightmap.Biome b)
        {
            // Only five biomes have their own dungeon icon; every other biome falls back to the
            // default.
            switch (b)
            {
                case Heightmap.Biome.Mistlands: return "dungeon-infested-mine";
                case Heightmap.Biome.DeepNorth: return "dungeon-morkhalla";
                case Heightmap.Biome.Mountain: return "dungeon-frost-cave";
                case Heightmap.Biome.Swamp: return "dungeon-sunken-crypt";
                case Heightmap.Biome.AshLands: return "dungeon-morgen-hole";
                default: return "dungeon-burial-chambers";
            }
        }
    }
}
