/*
 * Builds and refreshes the tree window's header pieces: the points help popup, the boss and
 * dungeon icon strips, the experience-penalty tint, the spent-points plaque, themed bar pieces, a
 * tooltip shell, the phantom-view eye and the header layout. ShowPointsInfo fills four help rows
 * from plugin settings and progress counters, then calls RefreshBossStrip, BiomeSourceIcons and
 * TickXpPenalty before it sizes and places the popup. BuildSourceStrip must run before
 * RefreshBossStrip, because it fills the bossStrip and dungeonStrip lists that the refresh
 * recolours. TickXpPenalty writes penaltyShare, which the popup and plaque tint both read.
 * LayoutHeader keeps the last window size and bar scale so repeated calls skip unchanged layouts.
 */
using System;
using BepInEx;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI;

public partial class TreeWindow : MonoBehaviour, IWikiHost
{
    private void ShowPointsInfo()
    {
        // Returns early without a popup or a bound progress; past this point helpRows must hold at
        // least four rows, since indexes 0 to 3 are used.
        if (pointsInfo == null || bound == null) return;
        pointsInfo.gameObject.SetActive(true);
        // Moving the popup to last sibling draws it above the rest of the window.
        pointsInfo.SetAsLastSibling();
        int bossPer = Plugin.PointsPerBoss.Value, dungeonPer = Plugin.PointsPerDungeon.Value;
        var lvl = helpRows[0];
        lvl.Item1.text = L.Id("ui.tree.levels", "Levels");
        // Passes Level - 1, so a level 1 character is asked for the points of zero levels gained.
        lvl.Item2.text = $"{Plugin.TreePointsForLevels(bound.Level - 1)} / {LevelPointsMax}";
        lvl.Item3.text = string.Format(L.Id("ui.tree.level-points-for-each-level", "Level {0} · points for each level gained."), bound.Level);
        lvl.Item4.text = L.Id("ui.tree.experience-combat", "Experience: combat only - fighting, killing creatures and bosses.");
        var boss = helpRows[1];
        boss.Item1.text = L.Id("ui.tree.bosses", "Bosses");
        // The maximum is every boss at the configured rate, e.g. 8 bosses at 2 points each gives a
        // maximum of 16.
        boss.Item2.text = $"{Dungeons.BossPointsForAll} / {Dungeons.BossesTotal * bossPer}";
        boss.Item3.text = string.Format(L.Id("ui.tree.points-for-everyone-on-the", "+{0} points per credited boss victory."), bossPer);
        boss.Item4.text = string.Format(L.Id("ui.tree.slain-of", "Slain: {0} of {1}."), Dungeons.BossesSlain, Dungeons.BossesTotal);
        var dg = helpRows[2];
        // The cap is kept non-negative and per kept at least 1, so a zero or negative setting
        // falls into the singular wording below.
        int cap = Mathf.Max(0, Plugin.MaxDungeonsCounted.Value), per = Mathf.Max(1, Plugin.DungeonsPerPoint.Value);
        dg.Item1.text = L.Id("ui.tree.dungeons", "Dungeons");
        dg.Item2.text = $"{Dungeons.PointsForAll} / {Dungeons.PointsCap}";
        dg.Item3.text = per > 1
            ? string.Format(L.Id("ui.tree.point-to-everyone-on-the-2", "+{0} points per {1} credited dungeon clears."), dungeonPer, per)
            : string.Format(L.Id("ui.tree.point-for-everyone-on-the-3", "+{0} points per credited dungeon clear."), dungeonPer);
        // Picks one line in order: no dungeons at all, a per-kind limit, more dungeons than the
        // cap, or a plain count. With Total 12, PerKind 0 and cap 10 this reads "Cleared: x of 12
        // · the first 10 are counted.", then the all-worlds tally is appended.
        dg.Item4.text = (Dungeons.Total == 0
            ? L.Id("ui.tree.no-dungeons-in-this-world", "No dungeons in this world yet.")
            : Dungeons.PerKind > 0
                ? string.Format(L.Id("ui.tree.cleared-per-kind", "Cleared: {0} · up to {1} of each kind count."), Dungeons.ClearedHere, Dungeons.PerKind)
                : Dungeons.Total > cap
                    ? string.Format(L.Id("ui.tree.cleared-of-the-first-are", "Cleared: {0} of {1} · the first {2} are counted."), Dungeons.ClearedHere, Dungeons.Total, cap)
                    : string.Format(L.Id("ui.tree.cleared-of", "Cleared: {0} of {1}."), Dungeons.ClearedHere, Dungeons.Total))
            + AllWorlds(Dungeons.Cleared, Dungeons.ClearedHere);
        // Rune monoliths
        var rune0 = helpRows[3];
        // allW and hereSeen feed AllWorlds, so the tally appears only when the owner's count
        // across worlds beats this world's.
        int perStone = Monoliths.PerStone, mcap = Monoliths.Cap, allW = Monoliths.Count(bound.Owner), world = Monoliths.InWorld;
        rune0.Item1.text = L.Id("ui.tree.rune-monoliths", "Rune monoliths");
        rune0.Item2.text = $"{Monoliths.PointsFor(bound.Owner)} / {Monoliths.PointsCap}";
        // A per-stone value of zero or less replaces the rate with the turned-off notice.
        rune0.Item3.text = perStone <= 0 ? L.Id("ui.tree.turned-off-in-the-server", "Turned off in the server's settings.")
            : string.Format(L.Id("ui.tree.monolith-everyone", "+{0} points per credited monolith."), perStone);
        int hereSeen = Monoliths.CountHere(bound.Owner);
        // Same cap rule as dungeons: with 15 monoliths in the world and a cap of 10 it names both
        // numbers.
        rune0.Item4.text = (world > mcap
            ? string.Format(L.Id("ui.tree.drained-the-world-holds-the", "Drained: {0} · the world holds {1}, the first {2} count."), hereSeen, world, mcap)
            : string.Format(L.Id("ui.tree.drained-of-in-the-world", "Drained: {0} of {1} in the world."), hereSeen, world))
            + AllWorlds(allW, hereSeen);
        // Free points are clamped at zero, the starts denominator is never below its numerator,
        // and the separate-grant part appears only when BonusPoints is positive.
        helpFree.text = string.Format(L.Id("ui.tree.free", "Free {0}"), Mathf.Max(0, bound.AvailablePoints))
            + $"  ·  {L.Id("ui.tree.starts", "Starts")} {GatesAfterPending()} / {Mathf.Max(bound.GateLimit, GatesAfterPending())}"
            + (bound.BonusPoints > 0 ? "  ·  " + string.Format(L.Id("ui.tree.granted-separately", "granted separately {0}"), bound.BonusPoints) : "");
        // Dress is applied only to the two description columns of each row.
        foreach (var r in helpRows) { Dress(r.Item3); Dress(r.Item4); }
        RefreshBossStrip();
        BiomeSourceIcons();
        // Passing true skips the one-second throttle, so penaltyShare is current before it is
        // read.
        TickXpPenalty(true);
        // Shares within half a percent of full count as no penalty; a share of 0.8 shows "-20%".
        bool penal = penaltyShare < 0.995f;
        helpPenalty.gameObject.SetActive(penal);
        if (penal)
            helpPenalty.text = string.Format(L.Id("ui.tree.xp-penalty", "Your level is too high for this biome, so you get less experience: -{0}%."), Mathf.RoundToInt((1f - penaltyShare) * 100f));
        // The popup grows from 584 to 640 design units to make room for the penalty line.
        pointsInfo.sizeDelta = new Vector2(pointsInfo.sizeDelta.x, Hp(penal ? 640f : 584f));
        // When PlaceBelowDocked reports that it placed the popup, the free placement below is
        // skipped.
        if (PlaceBelowDocked(pointsInfo, plaque, Hp(310f)))
            return;
        // Takes a point on the plaque's local y axis at half of Pq(112), then converts it through
        // screen space into the root's local space.
        Vector3 under = plaque.TransformPoint(new Vector3(0f, Pq(112f) / 2f, 0f));
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, RectTransformUtility.WorldToScreenPoint(null, under), null, out Vector2 pivot);
        Vector2 exp = rootRect.rect.size;
        // Half the root size is added to the pivot-relative point, and -Hp(310) centres the
        // Hp(620)-wide popup under it, raised by Pq(18).
        Vector2 anchored = pivot + exp * 0.5f + new Vector2(-Hp(310f), Pq(18f));
        // Keeps the popup 8 units inside both side edges; if the root is narrower than Hp(620) +
        // 16 the upper bound drops below 8.
        anchored.x = Mathf.Clamp(anchored.x, 8f, exp.x - Hp(620f) - 8f);
        // Caps y so the popup's top stays 8 units below the root's top.
        anchored.y = Mathf.Min(anchored.y, exp.y - pointsInfo.rect.height - 8f);
        pointsInfo.anchoredPosition = anchored;
    }

    // ----- Help popup rows -----------------------------------------------

    private static Sprite SourceArt(string icon)
    {
        // "pin:<stem>" reads an embedded map picture
        if (icon.StartsWith("pin:", StringComparison.Ordinal))
            return UiKit.LoadSprite("PassiveTree.map." + icon.Substring(4) + ".png");
        // Without the "pin:" prefix the source icon is tried first and the map icon is the
        // fallback when that lookup yields null.
        return IconRegistry.Maybe("source:src-" + icon) ?? IconRegistry.Get("map:" + icon);
    }

    /// <summary>
    /// Draws a hairline at height + 4 below the card's top, Hp(564) wide and never thinner than one
    /// unit.
    /// </summary>
    private void CardRule(Transform card, float height)
    {
        // A hairline under the row.
        Image rule = UiKit.Image(card, "Accent", UiKit.White, RowAccent);
        rule.preserveAspect = false;
        rule.raycastTarget = false;
        UiKit.Rect(rule.gameObject, new Vector2(0f, 1f), new Vector2(0f, -Hp(height + 4f)),
            new Vector2(Hp(564f), Mathf.Max(1f, Hp(1f))), new Vector2(0f, 1f));
    }

    /// <summary>
    /// Lays icons right-aligned so the strip ends near 564: with n = 4, left is 444, icons start at
    /// 444, 474, 504 and 534, and the last ends at 560. The label width becomes left - 84, here
    /// 360, so its text wraps before the first icon.
    /// </summary>
    private void BuildSourceStrip(Transform card, bool bosses, TextMeshProUGUI l3)
    {
        int n = bosses ? BossIcons.Length : DungeonIcons.Length;
        float left = 564f - n * 30f;          // 26px icons on 30px pitch, level right edge
        // Wrap clear of the first icon.
        l3.rectTransform.sizeDelta = new Vector2(
            Hp(left - 76f - 8f), l3.rectTransform.sizeDelta.y);
        // The matching list is cleared first so a rebuild does not append a second set of entries.
        if (bosses) bossStrip.Clear(); else dungeonStrip.Clear();
        for (int i = 0; i < n; i++)
        {
            // Boss entries keep the lookup key (Item1) apart from the icon name (Item2); dungeon
            // entries use one string for both.
            string icon = bosses ? BossIcons[i].Item2 : DungeonIcons[i];
            Image art = UiKit.Image(card, "Src" + i, SourceArt(icon), Color.white);
            art.preserveAspect = true;
            art.raycastTarget = false;
            UiKit.Rect(art.gameObject, new Vector2(0f, 1f),
                new Vector2(Hp(left + i * 30f), -Hp(60f)), new Vector2(Hp(26f), Hp(26f)), new Vector2(0f, 1f));
            // Defeated: red crossed strokes, floating over the art.
            GameObject slash = UiKit.Go("Slain", art.transform);
            RectTransform st = slash.GetComponent<RectTransform>();
            UiKit.Stretch(slash, 0f, 0f, 0f, 0f);
            foreach (float ang in new[] { 45f, -45f })
            {
                Graphic bar = UiKit.Image(slash.transform, "Bar", UiKit.White, new Color(0.86f, 0.16f, 0.12f, 0.95f));
                bar.raycastTarget = false;
                RectTransform r = bar.rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(Hp(32.5f), Hp(ArrowMaxScale));
                r.anchoredPosition = Vector2.zero;
                r.localRotation = Quaternion.Euler(0f, 0f, ang);
            }
            // Hidden until RefreshBossStrip finds the boss slain or the dungeon kind full.
            slash.SetActive(false);
            // Each entry stores the icon, its overlay and the key RefreshBossStrip checks.
            if (bosses) bossStrip.Add((art, slash, BossIcons[i].Item1));
            else dungeonStrip.Add((art, slash, DungeonIcons[i]));
        }
    }

    // A biome's own boss and dungeon kind, for the help popup's icons.
    private static string BossOfBiome(Heightmap.Biome b) => b switch
    {
        Heightmap.Biome.BlackForest => "boss-elder",
        Heightmap.Biome.Swamp => "boss-bonemass",
        Heightmap.Biome.Mountain => "boss-moder",
        Heightmap.Biome.Plains => "boss-yagluth",
        Heightmap.Biome.Mistlands => "boss-queen",
        Heightmap.Biome.AshLands => "boss-fader",
        Heightmap.Biome.DeepNorth => "boss-frozen-king",
        _ => "boss-eikthyr",
    };

    private static string DungeonOfBiome(Heightmap.Biome b) => b switch
    {
        Heightmap.Biome.Swamp => "dungeon-sunken-crypt",
        Heightmap.Biome.Mountain => "dungeon-frost-cave",
        Heightmap.Biome.Mistlands => "dungeon-infested-mine",
        Heightmap.Biome.AshLands => "dungeon-morgen-hole",
        Heightmap.Biome.DeepNorth => "dungeon-morkhalla",
        // Everywhere else: the burial chambers
        _ => "dungeon-burial-chambers",
    };

    /// <summary>
    /// Needs at least three help icons, using index 1 for the boss row and index 2 for the dungeon
    /// row.
    /// </summary>
    private void BiomeSourceIcons()
    {
        // The boss and dungeon icons follow the biome the player stands in
        Player me = Player.m_localPlayer;
        if (me == null || helpIcons.Count < 3) return;
        Heightmap.Biome b = me.GetCurrentBiome();
        // The boss art has no map fallback; when no source icon exists, the previous sprite stays.
        Sprite boss = IconRegistry.Maybe("source:src-" + BossOfBiome(b));
        if (boss != null) helpIcons[1].sprite = boss;
        Sprite dungeon = SourceArt(DungeonOfBiome(b));
        if (dungeon != null) helpIcons[2].sprite = dungeon;
    }

    // The tally over all of the player's worlds, shown only when it exceeds this one's.
    private static string AllWorlds(int all, int here) =>
        all <= here ? "" : " " + string.Format(L.Id("ui.tree.all-worlds", "All your worlds: {0}."), all);

    // Grey each source with the boss already slain in this world.
    private void RefreshBossStrip()
    {
        // The local player may be null here and is passed on to BossSlain unchanged.
        Player me = Player.m_localPlayer;
        foreach (var (art, slash, key) in bossStrip)
        {
            bool slain = Dungeons.BossSlain(me, key);
            // Boss and dungeon entries share the same greyed, half-transparent tint.
            art.color = slain ? new Color(0.55f, 0.55f, 0.55f, 0.45f) : Color.white;
            slash.SetActive(slain);
        }
        foreach (var (art, slash, key) in dungeonStrip)
        {
            bool full = Dungeons.KindFull(key);
            // Greyed and struck through once that kind's count is full
            art.color = full ? new Color(0.55f, 0.55f, 0.55f, 0.45f) : Color.white;
            slash.SetActive(full);
        }
    }

    // ----- Plaque + bars -------------------------------------------------

    private void TickXpPenalty(bool now)
    {
        // Without now it runs at most once per second of unscaled time, which keeps advancing
        // while the game's time scale is zero.
        if (!now && Time.unscaledTime < penaltyAt) return;
        penaltyAt = Time.unscaledTime + 1f;
        var me = Player.m_localPlayer;
        var p = Progress.Current;
        // The experience share for where the player stands
        penaltyShare = (me != null && p != null) ? BiomeLevels.ShareAt(me.transform.position, p.Level) : 1f;
        // Tint the plaque while the penalty applies
        if (plaqueInfo != null)
            plaqueInfo.color = penaltyShare < 0.995f ? PenaltyC : Color.white;
    }

    private void RefreshPlaque()
    {
        if (plaqueBig == null || bound == null) return;
        // Measures the spent number's width and puts the " / max" text right after it, so both
        // read as one line at any digit count.
        plaqueBig.text = bound.SpentPoints.ToString();
        float w = plaqueBig.GetPreferredValues(plaqueBig.text, 200f, 0f).x;
        plaqueOf.text = $" / {MaxPoints}";
        plaqueOf.rectTransform.anchoredPosition = new Vector2(Pq(26f) + w, -Pq(26f));
        if (className != null)
            className.text = TreePaths.Chosen != null ? TreePaths.Chosen.Shown : L.Id("ui.tree.class-plaque-none", "No path yet");
        RefreshBadges();
    }

    // ----- Layout --------------------------------------------------------

    private static float At(float designPx) => designPx * 0.62f;

    // A tooltip's box: panel, border, header and title.
    private RectTransform TipShell(Transform parent, string name, float w, out TextMeshProUGUI title)
    {
        GameObject tip = UiKit.Go(name, parent);
        var tr = tip.GetComponent<RectTransform>();
        tr.sizeDelta = new Vector2(w, 140f);
        float headH = 56f;
        UiKit.SurfaceShadow(tip.transform, headH * 0.25f);
        Image fill = UiKit.Image(tip.transform, "Panel", UiKit.White, TipSheet);
        fill.preserveAspect = false;
        fill.raycastTarget = true;
        RectTransform fr = fill.rectTransform;
        fr.anchorMin = new Vector2(0f, 0f); fr.anchorMax = new Vector2(1f, 1f);
        fr.pivot = new Vector2(0.5f, 1f);
        // Panel and border stop headH short of the top, leaving that band for the header skin.
        fr.offsetMin = Vector2.zero; fr.offsetMax = new Vector2(0f, -headH);
        Image edge = UiKit.Image(tip.transform, "Border", UiKit.Tip("border-tile", TipBorder), Color.white, Image.Type.Sliced);
        edge.preserveAspect = false;
        edge.raycastTarget = false;
        RectTransform er = edge.rectTransform;
        er.anchorMin = new Vector2(0f, 0f); er.anchorMax = new Vector2(1f, 1f);
        er.pivot = new Vector2(0.5f, 1f);
        er.offsetMin = Vector2.zero; er.offsetMax = new Vector2(0f, -headH);
        // The header's backing plate
        Graphic hb = UiKit.Image(tip.transform, "HeadBg", UiKit.White, Color.clear);
        var hbr = hb.rectTransform;
        hbr.anchorMax = hbr.anchorMin = new Vector2(0.5f, 1f);
        hbr.pivot = new Vector2(0.5f, 1f);
        // The backing plate is 76% of the width and 80% of the header height, lowered by a tenth
        // of headH.
        hbr.anchoredPosition = new Vector2(0f, -headH * 0.1f);
        hbr.sizeDelta = new Vector2(w * 0.76f, headH * 0.8f);
        // The header skin
        Graphic head = RefinedUI.Header(tip.transform, w, headH, true);
        var hr = head.rectTransform;
        hr.anchorMax = hr.anchorMin = new Vector2(0.5f, 1f);
        hr.pivot = new Vector2(0.5f, 1f);
        hr.anchoredPosition = Vector2.zero;
        hr.sizeDelta = new Vector2(w, headH);
        // The title is created but not positioned here; the caller receives it through title.
        title = UiKit.Text(tip.transform, "Title", "", 20f, TipTitleC, TextAlignmentOptions.Center);
        return tr;
    }

    /// <summary>
    /// Converts design pixels into the current bar scale; every bar helper passes its positions and
    /// sizes through it.
    /// </summary>
    private static float B(float px) => px * UiKit.BarScale;

    // One themed piece, its own top edge at y. id picks the art, border its slice.
    private Image BarPiece(Transform parent, string id, float x, float y, float w, float h, Vector4? border = null)
    {
        // A border makes the piece sliced so it stretches without distorting its edges; without
        // one it is drawn as a simple image.
        Image img = UiKit.Image(parent, id, UiKit.Bar(id, border), Color.white, border.HasValue ? Image.Type.Sliced : Image.Type.Simple);
        img.preserveAspect = false;
        img.raycastTarget = false;
        UiKit.Rect(img.gameObject, new Vector2(0f, 1f), new Vector2(B(x), -B(y)), new Vector2(B(w), B(h)), new Vector2(0f, 1f));
        return img;
    }

    // Like BarPiece, but pinned to the bar's right edge.
    private Image BarRight(Transform parent, string id, float x, float y, float w, float h, Vector4? border = null)
    {
        Image img = BarPiece(parent, id, 0f, y, w, h, border);
        RectTransform rt = img.rectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(1f, 1f);
        // x is still measured from the left of a BarW-wide design bar, so the right offset is BarW
        // - (x + w); with BarW 1000, x 900 and w 60 the piece sits 40 units from the right edge.
        rt.anchoredPosition = new Vector2(-B(BarW - (x + w)), -B(y));
        return img;
    }

    // Stretches with the window between the left and right insets
    private Image BarSpan(Transform parent, string id, float left, float right, float y, float h, Vector4? border = null)
    {
        Image img = UiKit.Image(parent, id, UiKit.Bar(id, border), Color.white, border.HasValue ? Image.Type.Sliced : Image.Type.Simple);
        img.preserveAspect = false;
        img.raycastTarget = false;
        RectTransform rt = img.rectTransform;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.offsetMin = new Vector2(B(left), 0f);
        rt.offsetMax = new Vector2(-B(right), 0f);
        // After the offsets are set, the centred pivot needs x shifted by half the inset
        // difference: with left 20 and right 40 the piece is 60 units narrower than the parent and
        // centred 10 units to the left.
        rt.anchoredPosition = new Vector2((B(left) - B(right)) / 2f, -B(y));
        // Only the height is replaced; the width keeps the stretch set by the offsets.
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, B(h));
        return img;
    }

    private TextMeshProUGUI BarText(Transform parent, string name, float x, float baseline, float size, Color c, TextAlignmentOptions align = TextAlignmentOptions.Left, float width = 600f, bool title = true)
    {
        TextMeshProUGUI t = UiKit.Text(parent, name, "", B(size), c, align, title);
        // The box top is placed at baseline - size and its height is 1.5 times size, so the text
        // lands near the given baseline.
        UiKit.Rect(t.gameObject, new Vector2(0f, 1f), new Vector2(B(x), -B(baseline - size)), new Vector2(B(width), B(size * 1.5f)), new Vector2(0f, 1f));
        return t;
    }

    // The eye toggles the phantom view: tint on hover, toggle and refresh on click.
    private void BuildPhantomEye()
    {
        Image ring = UiKit.Image(phantomBar, "EyeRing", RefinedUI.Row("hover"), Color.white, Image.Type.Sliced);
        ring.preserveAspect = false;
        ring.raycastTarget = true;
        // The ring uses fixed units without B, 14 from the bar's left edge and centred vertically.
        UiKit.Rect(ring.gameObject, new Vector2(0f, 0.5f), new Vector2(14f, 0f),
            new Vector2(44f, 44f), new Vector2(0f, 0.5f));
        phantomEye = UiKit.Image(ring.transform, "Eye", BuildsWindow.Icon("eye"), TreeStyle.PhantomRing);
        phantomEye.preserveAspect = true;
        phantomEye.raycastTarget = false;
        UiKit.Rect(phantomEye.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(28f, 28f));
        Button b = ring.gameObject.AddComponent<Button>();
        b.targetGraphic = ring;
        // No built-in transition, since the Hover component below sets the tint.
        b.transition = Selectable.Transition.None;
        b.onClick.AddListener(() =>
        {
            // Flips phantom mode, plays the matching sound, rebuilds the class tree and then
            // refreshes the whole window.
            phantomDiff = !phantomDiff;
            if (phantomDiff) Sfx.Pick(); else Sfx.Unpick();
            RefreshClassTree();
            Refresh();
        });
        ring.gameObject.AddComponent<SettingsWindow.Hover>().On = on => ring.color = on ? new Color(1f, 0.93f, 0.8f) : Color.white;
    }

    // Re-scales the header groups when the window's size or the bar scale changes.
    private void LayoutHeader()
    {
        // Does nothing until the title group exists.
        if (topTitleGroup == null) return;

        float winW = rootRect.rect.width;
        float barScale = UiKit.BarScale;

        // Skips the relayout when width, height and bar scale are all within tolerance of the last
        // pass, so frequent calls cost little.
        if (Mathf.Abs(lastHeaderWidth - winW) < 0.1f && Mathf.Abs(lastHeaderScale - barScale) < 0.001f &&
            Mathf.Abs(lastHeaderHeight - rootRect.rect.height) < 0.1f) return;
        lastHeaderWidth = winW;
        lastHeaderScale = barScale;
        lastHeaderHeight = rootRect.rect.height;

        var layout = UnifiedInfoLayout.For(winW, rootRect.rect.height, barScale);

        // Title and hint share one scale so their text spacing cannot drift.
        topTitleGroup.localScale = Vector3.one * layout.Scale;
        topTitleGroup.anchoredPosition = new Vector2(
            0f,
            -18f * layout.Scale);
        if (phantomBar != null)
        {
            phantomBar.localScale = Vector3.one * layout.Scale;
            phantomBar.anchoredPosition = new Vector2(
                0f,
                -104f * layout.Scale);
        }

        topInfoGroup.localScale = Vector3.one * layout.Scale;
        // The info group is placed at the layout's left inset and lowered by its top inset.
        topInfoGroup.anchoredPosition = new Vector2(layout.Left, -layout.Top);

        if (controlsHelp != null)
            controlsHelp.Place(layout.Scale, Plugin.DebugButtons.Value);

        // The bonus panel is resized on every pass that changes the layout.
        SizeBonusPanel();
    }
}
