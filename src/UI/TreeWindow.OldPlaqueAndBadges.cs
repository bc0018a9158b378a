using System.Linq;
using Jotunn.Utils;
using PassiveTree.Inventory;
using PassiveTree.Monoliths;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace PassiveTree.UI;

/// <summary>
///     The skill tree window: the points plaque and the class plaque under the tree, their hover info windows,
///     and the subclass badges along the radius.
/// </summary>
public partial class TreeWindow : MonoBehaviour
{
    private TextMeshProUGUI PtsText(Transform parent, string name, float designX, float designY, float designW,
        float size,
        Color c, float scale, bool bold = false,
        TextAlignmentOptions align = TextAlignmentOptions.TopLeft)
    {
        var t = UiKit.Text(parent, name, "", size * scale, c, align, bold);
        // Designs give the text's baseline Y; subtracting the font size turns it into the top
        // edge, and the rect is 1.3 times the font size tall to fit descenders.
        UiKit.Rect(t.gameObject, new Vector2(0f, 1f), new Vector2(designX * scale, -(designY - size) * scale),
            new Vector2(designW * scale, size * 1.3f * scale), new Vector2(0f, 1f));
        return t;
    }

    // ---------------- class window at the bottom of the tree ----------------

    /// <summary>
    ///     The class plaque just above the points plaque. Its info icon shows a window explaining how the path
    ///     is chosen and where to change it.
    /// </summary>
    private void BuildClassPlaque()
    {
        // Same design metrics as the points plaque; PtsText scales them all together with the plaque.
        classPlaque = PointsFrame(content, "ClassPlaque", Pq(PlaqueDesignW), Pq(44f), 0.6f);
        classPlaque.anchorMin = classPlaque.anchorMax = new Vector2(0.5f, 0.5f);
        classPlaque.pivot = new Vector2(0.5f, 0.5f);
        // Puts the class plaque directly above the points plaque: half of each height plus an
        // 8-unit gap from the points plaque's centre.
        classPlaque.anchoredPosition = new Vector2(0f, PlaqueY + Pq(PlaqueDesignH) * 0.5f + Pq(44f) * 0.5f + Pq(8f));
        className = PtsText(classPlaque, "Name", 22f, 31f, 170f, 20f, RowTitle, 0.6f, true);
        var info = UiKit.Image(classPlaque, "Info", UiKit.Pts("help-info-icon", 0.6f), Color.white);
        UiKit.Rect(info.gameObject, new Vector2(0f, 0.5f), new Vector2(Pq(200f), 0f), new Vector2(Pq(30f), Pq(30f)),
            new Vector2(0f, 0.5f));
        info.raycastTarget = true;

        classInfo = RefinedUI.Window(root.transform, "ClassInfo", Hp(520f), Hp(170f), out _,
            L.Id("ui.tree.class-plaque-title", "Path and starting point"));
        classInfo.anchorMin = classInfo.anchorMax = new Vector2(0f, 0f);
        classInfo.pivot = new Vector2(0f, 0f);
        classInfoText = PtsText(classInfo, "Text", 28f, 92f, 464f, 16f, RowL2, HelpScale);
        classInfoText.textWrappingMode = TextWrappingModes.Normal;
        classInfoText.rectTransform.sizeDelta = new Vector2(Hp(464f), Hp(70f));
        var cg = classInfo.gameObject.AddComponent<CanvasGroup>();
        // The info window ignores the pointer so it cannot steal hover from the icon under it and
        // flicker between enter and exit.
        cg.blocksRaycasts = false;
        cg.interactable = false;
        classInfo.gameObject.SetActive(false);

        var h = info.gameObject.AddComponent<HoverShow>();
        h.Enter = ShowClassInfo;
        h.Exit = () => classInfo.gameObject.SetActive(false);
    }

    private void ShowClassInfo()
    {
        if (classInfo == null) return;
        classInfoText.text =
            L.Id("ui.tree.class-plaque-hint",
                "Choose your path in the window at the bottom of the tree. To change it later, speak to the Oath Witness by the starting stones at the very beginning of the world.");
        classInfo.gameObject.SetActive(true);
        classInfo.SetAsLastSibling();
        // Docked plaques sit at the top of the root, so the window goes below them; otherwise it
        // goes above the plaque as below.
        if (PlaceBelowDocked(classInfo, classPlaque, Hp(260f))) return;
        // Above the class plaque, converted into root coordinates and clamped to the root.
        var world = classPlaque.TransformPoint(new Vector3(0f, Pq(44f) / 2f, 0f));
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect,
            RectTransformUtility.WorldToScreenPoint(null, world), null, out var local);
        var rootSize = rootRect.rect.size;
        // Shifted left by half the 520-wide window to centre it, and up 12 from the plaque's top
        // edge.
        var pos = local + rootSize * 0.5f + new Vector2(-Hp(260f), Pq(12f));
        pos.x = Mathf.Clamp(pos.x, 8f, rootSize.x - Hp(520f) - 8f);
        pos.y = Mathf.Min(pos.y, rootSize.y - classInfo.rect.height - 8f);
        classInfo.anchoredPosition = pos;
    }

    // ---------------- docking of class plaques into the build -panel of the page ----------------

    internal bool PlaquesDocked => plaquesDocked;

    /// <summary>
    ///     Moves the class plaque and the points plaque between the tree content and the root. Docked, they sit at
    ///     (DockX, DockTop) from the top right corner of the root, the class plaque on top and the points plaque under
    ///     it, right after "BuildsManager" in the sibling order. Undocked, they return to the centre of the content at
    ///     their former sibling indices.
    /// </summary>
    private void DockPlaques(bool dock)
    {
        if (plaque == null || classPlaque == null || root == null || content == null) return;
        // Repeat calls with the same state do nothing, so the saved sibling indices are only
        // overwritten by a real dock.
        if (dock == plaquesDocked) return;
        plaquesDocked = dock;
        var center = new Vector2(0.5f, 0.5f);
        if (dock)
        {
            // Sibling indices are remembered before reparenting so undocking can restore the draw
            // order inside the content.
            plaqueSibling = plaque.GetSiblingIndex();
            classPlaqueSibling = classPlaque.GetSiblingIndex();
            var topRight = new Vector2(1f, 1f);
            var topCenter = new Vector2(0.5f, 1f);
            foreach (var p in new[] { classPlaque, plaque })
            {
                p.SetParent(root.transform, false);
                p.anchorMin = p.anchorMax = topRight;
                p.pivot = topCenter;
                p.localScale = Vector3.one;
            }

            classPlaque.anchoredPosition = new Vector2(DockX, DockTop);
            // Stacked under the class plaque with a 4-unit gap; the top-centre pivot makes DockTop
            // the top edge of each plaque.
            plaque.anchoredPosition = new Vector2(DockX, DockTop - classPlaque.sizeDelta.y - 4f);
            var shop = root.transform.Find("BuildsManager");
            if (shop != null)
            {
                var i = shop.GetSiblingIndex();
                // Placed right after BuildsManager so they draw above it; without that panel they
                // keep whatever index SetParent gave them, the end of the list.
                classPlaque.SetSiblingIndex(i + 1);
                plaque.SetSiblingIndex(i + 2);
            }
        }
        else
        {
            // Back into content, centred, as in BuildPlaque.
            foreach (var p in new[] { classPlaque, plaque })
            {
                p.SetParent(content, false);
                p.anchorMin = p.anchorMax = center;
                p.pivot = center;
                p.localScale = Vector3.one;
            }

            // Same position as in BuildClassPlaque.
            classPlaque.anchoredPosition =
                new Vector2(0f, PlaqueY + Pq(PlaqueDesignH) * 0.5f + Pq(44f) * 0.5f + Pq(8f));
            // Same position as in BuildPlaque.
            plaque.anchoredPosition = new Vector2(0f, PlaqueY);
            // The content may have fewer children than when docked, so the saved indices are
            // capped to the last valid index.
            var top = content.childCount - 1;
            classPlaque.SetSiblingIndex(Mathf.Min(classPlaqueSibling, top));
            plaque.SetSiblingIndex(Mathf.Min(plaqueSibling, top));
        }
    }

    /// <summary>
    ///     While the plaques are docked, places the info window below the given plaque, clamped to the root.
    ///     Returns false when the plaques are not docked.
    /// </summary>
    private bool PlaceBelowDocked(RectTransform window, RectTransform from, float halfWidth)
    {
        if (!plaquesDocked) return false;
        // Below the plaque's bottom edge only while docked, where the pivot is top-centre, so
        // -height reaches the bottom.
        var world = from.TransformPoint(new Vector3(0f, -from.sizeDelta.y, 0f));
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect,
            RectTransformUtility.WorldToScreenPoint(null, world), null, out var local);
        var rootSize = rootRect.rect.size;
        // Centres the window on the plaque and clamps it with an 8-unit margin; halfWidth must be
        // half the window's real width.
        var x = Mathf.Clamp(local.x + rootSize.x * 0.5f - halfWidth, 8f, rootSize.x - halfWidth * 2f - 8f);
        // The window hangs under the plaque with an 8 gap, and its bottom is held at least 8 above
        // the root's bottom.
        var y = Mathf.Max(8f, local.y + rootSize.y * 0.5f - window.rect.height - 8f);
        window.anchoredPosition = new Vector2(x, y);
        return true;
    }

    /// <summary>
    ///     The points plaque under the tree and its hover window listing the four sources of points, the free
    ///     points and the penalty line.
    /// </summary>
    private void BuildPlaque()
    {
        // Docked plaques live under the root; drop them so they are rebuilt in the content.
        if (plaquesDocked)
        {
            // Destroy runs at the end of the frame, so the old objects linger briefly beside the
            // rebuilt ones; the references are replaced right after.
            if (plaque != null) Destroy(plaque.gameObject);
            if (classPlaque != null) Destroy(classPlaque.gameObject);
            plaquesDocked = false;
        }

        // The class plaque is built first, so in the content it sits below the points plaque in
        // sibling order.
        BuildClassPlaque();

        plaque = PointsFrame(content, "Plaque", Pq(PlaqueDesignW), Pq(PlaqueDesignH), 0.6f);
        plaque.anchorMin = plaque.anchorMax = new Vector2(0.5f, 0.5f);
        plaque.pivot = new Vector2(0.5f, 0.5f);
        plaque.anchoredPosition = new Vector2(0f, PlaqueY);
        plaqueBig = PtsText(plaque, "Big", 26f, 50f, 110f, 32f, PtsBig, 0.6f, true);
        plaqueOf = PtsText(plaque, "Of", 26f, 50f, 110f, 24f, PtsOf, 0.6f);
        var info = UiKit.Image(plaque, "Info", UiKit.Pts("help-info-icon", 0.6f), Color.white);
        UiKit.Rect(info.gameObject, new Vector2(0f, 1f), new Vector2(Pq(194f), -Pq(20f)), new Vector2(Pq(36f), Pq(36f)),
            new Vector2(0f, 1f));
        info.raycastTarget = true;
        plaqueInfo = info;
        var h = info.gameObject.AddComponent<HoverShow>();
        h.Enter = ShowPointsInfo;
        h.Exit = () => pointsInfo.gameObject.SetActive(false);

        pointsInfo = RefinedUI.Window(root.transform, "PointsInfo", Hp(620f), Hp(584f), out _,
            L.Id("ui.tree.where-points-come-from", "Where points come from"));
        pointsInfo.anchorMin = pointsInfo.anchorMax = new Vector2(0f, 0f);
        pointsInfo.pivot = new Vector2(0f, 0f);
        for (var i = 0; i < 4; i++)
        {
            // Cards are 104 apart: 96 of card height plus an 8 gap.
            var ty = BuildFrames + i * 104;
            // An invisible card holding one source row.
            var card = UiKit.Image(pointsInfo, "Card" + i, UiKit.White, Color.clear);
            card.preserveAspect = false;
            UiKit.Rect(card.gameObject, new Vector2(0f, 1f), new Vector2(Hp(28f), -Hp(ty)), new Vector2(Hp(564f), Hp(96f)),
                new Vector2(0f, 1f));
            // A separator line under every card but the last.
            if (i < 3) CardRule(card.transform, 96f);
            var icon = UiKit.Image(card.transform, "SourceIcon",
                IconRegistry.Get("source:source-" + new[] { "levels", "bosses", "dungeons", "runes" }[i]),
                Color.white);
            icon.preserveAspect = true;
            helpIcons.Add(icon);
            // The fourth source uses the monolith map pin when it is available.
            if (i == 3 && MonolithZones.MonolithPin != null) icon.sprite = MonolithZones.MonolithPin;
            UiKit.Rect(icon.gameObject, new Vector2(0f, 0.5f), new Vector2(Hp(28f), 0f), new Vector2(Hp(50f), Hp(60f)));
            var title = PtsText(card.transform, "Title", PlaqueDesignH, 25f, 245f, 21f, RowTitle, HelpScale, true);
            var num = PtsText(card.transform, "Value", 248f, 25f, 300f, 21f, PtsBig, HelpScale, true,
                TextAlignmentOptions.TopRight);
            var l2 = PtsText(card.transform, "L2", PlaqueDesignH, 49f, 472f, 16f, RowL2, HelpScale);
            var l3 = PtsText(card.transform, "L3", PlaqueDesignH, 77f, 472f, 14f, RowL3, HelpScale);
            l2.rectTransform.sizeDelta = new Vector2(Hp(472f), Hp(30f));
            l2.fontSize = Hp(14f);
            l3.fontSize = Hp(12f);
            l3.enableAutoSizing = true;
            l3.fontSizeMin = Hp(10f);
            l3.fontSizeMax = Hp(12f);
            l3.textWrappingMode = TextWrappingModes.NoWrap;
            helpRows.Add((title, num, l2, l3));
            // The second and third sources get a strip of their individual sources next to L3.
            if (i == 1 || i == 2) BuildSourceStrip(card.transform, i == 1, l3);
        }
        helpFree = PtsText(pointsInfo, "Free", 28f, 555f, 560f, 18f, PtsNum, HelpScale, true, TextAlignmentOptions.TopLeft);
        helpPenalty = PtsText(pointsInfo, "Penalty", 28f, 600f, 560f, 16f, PenaltyC, HelpScale, true);
        helpPenalty.textWrappingMode = TextWrappingModes.Normal;
        helpPenalty.rectTransform.sizeDelta = new Vector2(Hp(564f), Hp(48f));
        var cg = pointsInfo.gameObject.AddComponent<CanvasGroup>();
        cg.blocksRaycasts = false;
        cg.interactable = false;
        pointsInfo.gameObject.SetActive(false);
    }

    // ---------------- subclass badges along the radius ----------------

    private static float Step()
    {
        // Spacing in degrees between neighbouring badges: at most 17, and shrunk so the whole row
        // never spans more than 170 degrees. With 11 badges the step is min(17, 170/10) = 17; with
        // 21 it is 170/20 = 8.5. Max(1, …) keeps a single badge from dividing by zero.
        return Mathf.Min(17f, 170f / Mathf.Max(1, Subclasses.Shown.Count - 1));
    }

    private static float BadgeAngle(int i)
    {
        // Centres the row on 270 degrees, straight down from the tree centre: with 5 badges at
        // step 17, index 0 sits at 270 - 2·17 = 236 and index 4 at 304.
        return 270f + (i - (Subclasses.Shown.Count - 1) / 2f) * Step();
    }

    /// <summary>
    ///     Each badge stacks a background, the class icon and a frame; usable badges also get a progress track and
    ///     fill. The frame takes the hover and the click.
    /// </summary>
    private void BuildBadges()
    {
        var shown = Subclasses.Shown;
        for (var i = 0; i < shown.Count; i++)
        {
            var def = shown[i];
            var sector = UiKit.Go("Badge" + i, content);
            UiKit.Rect(sector, new Vector2(0.5f, 0.5f), P(386.4598f, BadgeAngle(i)), new Vector2(72.46121f, 72.46121f));
            UiKit.Stretch(UiKit.Image(sector.transform, "Bg", UiKit.Badge("bg"), def != null ? Color.white : new Color(1f, 1f, 1f, 0.45f)).gameObject);
            Image icon = null, fill = null;
            var iconSprite = def != null ? UiKit.Badge(def.Icon) : null;
            if (iconSprite != null)
            {
                icon = UiKit.Image(sector.transform, "Icon", iconSprite, Color.white);
                UiKit.Stretch(icon.gameObject);
            }

            var frame = UiKit.Image(sector.transform, "Frame", UiKit.Badge("frame"), def != null ? Color.white : new Color(1f, 1f, 1f, 0.5f));
            UiKit.Stretch(frame.gameObject);
            // Null entries are placeholder badges: dimmed, with no track, fill, hover or click.
            frame.raycastTarget = def != null;
            if (def != null)
            {
                UiKit.Stretch(UiKit.Image(sector.transform, "Track", UiKit.Badge("track"), Color.white).gameObject);
                fill = UiKit.Image(sector.transform, "Fill", UiKit.Badge("fill"), Color.white, Image.Type.Filled);
                UiKit.Stretch(fill.gameObject);
                fill.fillMethod = Image.FillMethod.Horizontal;
                fill.fillOrigin = 0;
                // A copy of the loop index for the closure; capturing i directly would give every
                // badge the final value of the loop.
                var idx = i;
                var h = frame.gameObject.AddComponent<HoverShow>();
                h.Enter = () => ShowBadgeTip(idx);
                h.Exit = () => badgeTip.gameObject.SetActive(false);
                h.Click = () =>
                {
                    // The click targets the community link whenever the class is not usable,
                    // including unlocked classes that Usable still rejects.
                    if (Subclasses.Usable(def)) PickClass(def);
                    else Link.OpenDiscord("class");
                };
            }

            badges.Add((icon, fill, def));
        }

        badgeTip = RefinedUI.Window(root.transform, "BadgeTip", 340f, 160f, out badgeTitle);
        badgeTip.anchorMin = badgeTip.anchorMax = new Vector2(0f, 0f);
        badgeTip.pivot = new Vector2(0f, 0f);
        badgeKind = UiKit.Text(badgeTip, "Kind", "", 13f, TipDimC);
        badgeText = UiKit.Text(badgeTip, "Text", "", 14f, TipTextC);
        badgeTip.gameObject.SetActive(false);
    }

    private static Vector2 P(float r, float deg)
    {
        // Polar to Cartesian in the content's local space, angle in degrees counter-clockwise from
        // +x; 270 degrees gives (0, -r), directly below the centre.
        return new Vector2(r * Mathf.Cos(deg * Mathf.Deg2Rad), r * Mathf.Sin(deg * Mathf.Deg2Rad));
    }

    private void RefreshBadges()
    {
        foreach (var (icon, fill, def) in badges)
        {
            if (def == null) continue;
            var cur = Subclasses.Count(def);
            var unlocked = cur >= def.Need;
            // Need is floored at 1 so a class with Need 0 divides by 1 instead of zero; the result
            // is clamped, so counts above Need still read as a full bar.
            var progress = Mathf.Clamp01((float)cur / Mathf.Max(1, def.Need));
            // The visible part of the fill sprite spans 276..748 of its 1024 px width.
            if (fill != null) fill.fillAmount = (276f + 472f * progress) / 1024f;
            if (icon != null) icon.color = unlocked ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.9f);
        }
    }

    private void ShowBadgeTip(int i)
    {
        // Indices match Subclasses.Shown, because BuildBadges adds exactly one entry per shown
        // class in order, including null entries.
        var def = badges[i].Item3;
        if (def == null) return;
        var cur = Subclasses.Count(def);
        var unlocked = cur >= def.Need;
        badgeTip.gameObject.SetActive(true);
        badgeTip.SetAsLastSibling();
        badgeTitle.text = def.Shown;
        badgeKind.text = def.Sub != null
            ? L.Id("ui.tree.ascendancy-class", "Ascendancy class") + " · " + def.Said
            : L.Id("ui.tree.ascendancy-class", "Ascendancy class");
        var close = Subclasses.Locked(def);
        // Three cases: still locked by Locked, with optional progress when Need is positive;
        // unlocked; or openable but not yet reached, showing raw progress.
        badgeText.text = close != null
            ? (def.Need > 0 ? string.Format("{0}: <b>{1} / {2}</b>\n", def.Asked, Mathf.Min(cur, def.Need), def.Need) : "") +
              "<color=#8E8470>" + close + "\n" +
              L.Id("ui.tree.lmb-open-our-discord", "LMB — open our Discord.") + "</color>"
            : unlocked
                ? L.Id("ui.tree.class-unlocked-lmb-choose-this", "Class unlocked. LMB — choose this class.") + "\n<color=#8E8470>" +
                (ClassTrees.Playable(def.Key)
                    ? L.Id("ui.class-tree.badge-open",
                        "LMB — show its tree in the centre of the skill tree.")
                    : L.Id("ui.tree.actually-taking-a-class-is",
                        "Actually taking a class is not in yet; it is coming in a later update.")) +
                  "</color>"
                : string.Format("{0}: <b>{1} / {2}</b>\n<color=#8E8470>", def.Asked, cur, def.Need) +
                  L.Id("ui.tree.lmb-choose-this-class", "LMB — choose this class.") + "</color>";
        // The tip is sized from the preferred heights of its texts.
        const float tipW = 340f;
        // The tip height grows with the text, so the kind and body lines are measured at the inner
        // width before anything is placed; the size must be set before positioning, which reads
        // sizeDelta.y.
        var pad = S(30f);
        var innerW = tipW - pad * 2f;
        var kindH = badgeKind.GetPreferredValues(badgeKind.text, innerW, 0f).y;
        var textH = badgeText.GetPreferredValues(badgeText.text, innerW, 0f).y;
        Place(badgeTitle.rectTransform, tipW / 2f, -28f, tipW - 110f, 48f, new Vector2(0.5f, 0.5f));
        // Space taken by the window header beyond the padding, so the first text line starts below
        // the title bar.
        var gap = HeadH - pad;
        Place(badgeKind.rectTransform, pad, -(pad + gap + 2f), innerW, kindH, new Vector2(0f, 1f));
        Place(badgeText.rectTransform, pad, -(pad + gap + 2f + kindH + 8f), innerW, textH, new Vector2(0f, 1f));
        badgeTip.sizeDelta = new Vector2(tipW, pad + gap + 2f + kindH + 8f + textH + pad);
        // ---- Place the tip above the badge and clamp it into the root ----
        var world = content.TransformPoint(P(386.4598f, BadgeAngle(i)) + new Vector2(0f, 36.230606f));
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, RectTransformUtility.WorldToScreenPoint(null, world), null,
            out var local);
        var rootSize = rootRect.rect.size;
        // The local point is relative to the root's centre while the tip is anchored bottom-left,
        // hence adding half the root size; the tip is centred horizontally and lifted 12 above the
        // badge.
        var tipPos = local + rootSize * 0.5f + new Vector2(-tipW / 2f, 12f);
        // Keeps an 8-unit margin on both sides; assumes the root is wider than the tip plus
        // margins, otherwise the upper bound is below 8.
        tipPos.x = Mathf.Clamp(tipPos.x, 8f, rootSize.x - tipW - 8f);
        // Only the top is clamped, so a tall tip pushed down may still reach below the root's
        // bottom edge.
        tipPos.y = Mathf.Min(tipPos.y, rootSize.y - badgeTip.sizeDelta.y - 8f);
        badgeTip.anchoredPosition = tipPos;
    }

    /// <summary>
    /// Level 1 awards nothing, so the level points are those for MaxLevel - 1 level-ups; a setting
    /// below 1 counts as 1.
    /// </summary>
    private int LevelPointsMax => Plugin.TreePointsForLevels(Mathf.Max(1, Plugin.MaxLevel.Value) - 1);

    /// <summary>
    ///     The maximum number of tree points: levels, bonus points, bosses, dungeons and monoliths.
    /// </summary>
    private int MaxPoints => LevelPointsMax + (bound?.BonusPoints ?? 0) +
                             Dungeons.BossesTotal * Mathf.Max(0, Plugin.PointsPerBoss.Value) +
                             Dungeons.PointsCap + MaxFourthRow;

    /// <summary>
    ///     The points of the fourth source row, the monoliths.
    /// </summary>
    private int MaxFourthRow =>Monoliths.PointsCap;
}
