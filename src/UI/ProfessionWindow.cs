using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>The trades window: one ladder of diamond tiers per trade, each tier offering two
/// talents, and a smaller popup that shows a single trade's ladder beside its badge.</summary>
public static class ProfessionWindow
{
    private const float W = 1320f, H = 900f;
    private const float LadderW = 600f;
    private const float CardW = 282f, CardH = 56f, Dia = 70f;
    private const float Step = 72f;
    private const float MedalSize = 200f;
    private const float FirstRung = 250f;
    private const float PopFirst = 37f;
    private const float Overlap = 12f;

    private static GameObject shell;
    private static RectTransform body;
    private static int tab;

    private static readonly Color Ink = new Color32(233, 218, 189, 255);
    private static readonly Color Muted = new Color32(161, 150, 128, 255);
    private static readonly Color Gold = new Color32(229, 197, 129, 255);
    private static readonly Color GoldHi = new Color32(247, 214, 138, 255);
    private static readonly Color Ember = new Color32(232, 138, 52, 255);
    private static readonly Color LockInk = new Color32(110, 112, 110, 255);

    private static readonly List<Ladder> ladders = new List<Ladder>();
    private static readonly List<(Professions.Def, TextMeshProUGUI)> tabs = new List<(Professions.Def, TextMeshProUGUI)>();

    public static bool IsOpen => shell != null && shell.activeSelf;
    public static Transform Shell => shell != null ? shell.transform : null;

    public static void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    private static string Keys(string s) =>
        System.Text.RegularExpressions.Regex.Replace(s, "(ЛКМ|ПКМ|LMB|RMB)", "<color=#efd18b><b>$1</b></color>");

    // ---- a single trade's own ladder -------------------------------------------------

    /// <summary>A tile clicked off the badge, at the screen spot the badge stands at. Pressing the
    /// same badge again, or any click on the catcher, lets the window go.</summary>
    public static bool Pinned { get; private set; }
    private static bool single;
    private static Professions.Trade popTrade;

    /// <summary>The trade whose own ladder fills the window right now - the centre one -
    /// so that a second badge pressed elsewhere can reuse the same windows in place.</summary>
    public static Professions.Trade Showing => IsOpen && single ? popTrade : null;

    public static void Pop(Professions.Trade trade, RectTransform badge, bool pin = true)
    {
        Transform root = TreeWindow.Instance?.Root;
        if (root == null || trade == null || badge == null) return;
        // A pinned pop of the same trade toggles. Pressing its badge again closes it instead of
        // rebuilding it.
        if (pin && IsOpen && single && Pinned && popTrade == trade) { Close(); return; }
        // A hover pop for the trade already showing is left alone, so repeated enter events don't
        // rebuild it every time. This covers a pinned one too.
        if (!pin && IsOpen && single && popTrade == trade) return;

        // The popup and the full window share one shell, so any earlier shell of either kind is
        // destroyed before the popup replaces it.
        if (shell != null) UnityEngine.Object.Destroy(shell);
        // The tooltip lived under the old shell. Clearing the reference makes ShowTip build a
        // fresh one under the new shell.
        tip = null;
        ladders.Clear();
        tabs.Clear();
        single = true;
        popTrade = trade;
        Pinned = pin;

        shell = UiKit.Go("ProfessionPop", root);
        UiKit.Stretch(shell, 0, 0, 0, 0);
        if (pin)
        {
            Image catcher = UiKit.Image(shell.transform, "Catcher", UiKit.White, new Color(0, 0, 0, 0));
            UiKit.Stretch(catcher.gameObject, 0, 0, 0, 0);
            catcher.raycastTarget = true;
            // The catcher closes the popup and then passes the same click on to the dock. A press
            // on another badge therefore opens that badge in one click.
            catcher.gameObject.AddComponent<Hover>().Click = delegate { Close(); ProfessionDock.ClickAt(Input.mousePosition); };
        }
        else
        {
            CanvasGroup cg = shell.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;
            // A hover pop is only a hint, so it never asks for the mouse.
        }

        RectTransform rt = (RectTransform)shell.transform;
        // Layout is forced first, so the badge and shell rects read below hold their current sizes
        // rather than stale ones.
        Canvas.ForceUpdateCanvases();
        // The badge's own middle, in the popup's plane.
        Vector2 mid = rt.InverseTransformPoint(badge.TransformPoint(new Vector3(0, badge.rect.height * 0.5f, 0)));
        // Deliberately the badge's vertical midpoint, not its x. It is the height the popup's rail
        // foot is measured from at the BuildLadder call below.
        float bx = mid.y;

        // The ladder's own depth, for clamping before it has ever been laid out.
        float ladderH = PopFirst + (trade.Nodes.Length - 1) * Step + Mathf.Max(CardH, Dia) * 0.5f + 2;

        // A narrower view, so the window is the ladder itself.
        float winW = 624f;
        // The window is the ladder's depth plus 62 for the title band and 8 of bottom padding,
        // matching the ladder's 8 offset below.
        float pbH = 62f + ladderH + 8;
        // The half-range the popup's centre may move sideways and still stay on screen. On a
        // 1920-wide root this is 960 - 312 - 12 = 636.
        float side = rt.rect.width * 0.5f - winW * 0.5f - Overlap;

        RectTransform pop = RefinedUI.Window(shell.transform, "Pop", winW, pbH, out TextMeshProUGUI ptitle, trade.Shown);
        pop.anchorMax = pop.anchorMin = new Vector2(0.5f, 0.5f);
        pop.pivot = new Vector2(0.5f, 0f);
        float host = rt.rect.height * 0.5f - 8;
        // Above the badge's own spot, kept below the top of the screen.
        float popY = Mathf.Min(mid.y + 6, host - pbH);
        pop.anchoredPosition = new Vector2(Mathf.Clamp(mid.x, -side, side), popY);
        ptitle.fontSizeMax = 26;
        // None of the window's own graphics take the mouse, except the body re-enabled below. The
        // cards and stones inside are added afterwards and keep their own targets.
        foreach (Graphic g in pop.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
        Image pwin = pop.Find("Body").GetComponent<Image>();
        // A pinned popup's body swallows clicks, so they don't fall through to the catcher and
        // close it. A hover popup lets them pass.
        pwin.raycastTarget = pin;

        GameObject part = UiKit.Go("Ladder", pop);
        body = UiKit.Rect(part, new Vector2(0.5f, 0), new Vector2(0, 8), new Vector2(LadderW, ladderH), new Vector2(0.5f, 0));
        part.AddComponent<Breath>();

        // The rail foot is the badge's middle, dropped by a tenth of its height, in the ladder's
        // own frame. The ladder starts 8 above popY.
        ladders.Add(BuildLadder(body, trade, 0, false, bx - badge.rect.height * 0.1f - (popY + 8)));

        shell.SetActive(true);
        shell.transform.SetAsLastSibling();
        ProfessionDock.ToFront();
        Refresh();
        if (pin) Sfx.Pick();
    }

    /// <summary>Drop a hover popup when the cursor has gone.</summary>
    public static void Unpeek(Professions.Trade trade)
    {
        if (IsOpen && single && !Pinned && popTrade == trade)
        {
            // Destroyed rather than hidden. Open then sees a null shell and rebuilds the full
            // window instead of showing the popup.
            UnityEngine.Object.Destroy(shell);
            shell = null;
            ladders.Clear();
            tip = null;
        }
    }

    public static void OpenAt(int ring)
    {
        tab = ring;
        if (IsOpen && !single) Show(ring);
        else Open();
    }

    public static void Open()
    {
        Transform root = TreeWindow.Instance?.Root;
        if (root == null) return;
        // The shell is rebuilt whenever it is missing, was parented to another root, or currently
        // holds a single-trade popup.
        if (shell == null || shell.transform.parent != root || single) Build(root);

        shell.SetActive(true);
        shell.transform.SetAsLastSibling();
        // The stored tab may be stale if the list of defs with art has shrunk. It is clamped to a
        // valid index, or to 0 when the list is empty.
        Show(Mathf.Clamp(tab, 0, Mathf.Max(0, Defs().Count - 1)));
        Sfx.Pick();
    }

    public static void Close()
    {
        // Close only hides the shell. Its children stay built, so a later Open can show it again
        // without rebuilding.
        if (shell == null || !shell.activeSelf) return;
        HideTip();
        shell.SetActive(false);
        TreeWindow.Instance?.HideTooltip();
        Sfx.Unpick();
    }

    /// <summary>
    /// Only defs with art are listed. Tab indices always refer to this filtered list, not to
    /// Professions.All.
    /// </summary>
    private static List<Professions.Def> Defs() => Professions.All.Where(d => d.HasArt).ToList();

    // ------------------------------------------------------------------ shell

    private static void Build(Transform root)
    {
        if (shell != null) UnityEngine.Object.Destroy(shell);
        tip = null;
        single = false;

        shell = UiKit.Go("ProfessionWindow", root);
        UiKit.Stretch(shell, 0, 0, 0, 0);

        Image dim = UiKit.Image(shell.transform, "Dim", UiKit.White, new Color(0, 0, 0, 0.62f));
        UiKit.Stretch(dim.gameObject, 0, 0, 0, 0);
        dim.raycastTarget = true;
        dim.gameObject.AddComponent<Hover>().Click = Close;

        RectTransform win = RefinedUI.Window(shell.transform, "Window", W, H, out TextMeshProUGUI title, L.Id("ui.prof.trades", "Trades"));
        win.anchorMax = win.anchorMin = new Vector2(0.5f, 0.5f);
        win.pivot = new Vector2(0.5f, 0.5f);
        win.anchoredPosition = Vector2.zero;
        title.fontSize = 24;

        // A medallion to close, the glyph the other windows use.
        Image close = UiKit.Image(win, "Close", RefinedUI.Art("close-round"), Color.white);
        UiKit.Rect(close.gameObject, new Vector2(1, 1), new Vector2(-14, -12), new Vector2(34, 34), new Vector2(1, 1));
        close.raycastTarget = true;
        Hover hx = close.gameObject.AddComponent<Hover>();
        hx.Click = Close;
        hx.Enter = () => close.color = GoldHi;
        hx.Exit = () => close.color = Color.white;

        // One tab per Fate, side by side.
        tabs.Clear();
        List<Professions.Def> defs = Defs();
        float gap = 10;
        // Tab width shares 1240 across the defs, less a 10 gap each, capped at 250. With 4 defs,
        // 1240 / 4 - 10 = 300 is capped to 250. With 6 defs it is about 196.7, under 200, so the
        // labels drop to size 14.
        float tabW = Mathf.Min(FirstRung, 1240f / Mathf.Max(1, defs.Count) - gap);
        // This centres the row of tabs. With 3 tabs of 250 and a gap of 10, the first sits at
        // -260, then 0 and 260.
        float startX = -(defs.Count - 1) * (tabW + gap) * 0.5f;
        int fs = tabW < 200 ? 14 : 17;
        for (int i = 0; i < defs.Count; i++)
        {
            // The index is copied per iteration so each button's lambda keeps its own tab rather
            // than the loop's final value.
            int k = i;
            Button b = UiKit.Button(win, defs[i].Shown, new Vector2(0.5f, 1), new Vector2(startX + i * (tabW + gap), -88),
                new Vector2(tabW, 40), () => Show(k), fs);
            tabs.Add((defs[i], b.GetComponentInChildren<TextMeshProUGUI>()));
        }

        // The ladders of the trades of whichever Fate is showing, each inside its own column.
        // Rebuilt on every selection.
        GameObject content = UiKit.Go("Body", win);
        body = UiKit.Rect(content, new Vector2(0.5f, 0), new Vector2(0, 26), new Vector2(1260, 750), new Vector2(0.5f, 0));
        content.AddComponent<Breath>();
    }

    private static void Show(int index)
    {
        List<Professions.Def> defs = Defs();
        if (body == null || defs.Count == 0) return;
        // The tab is stored clamped, so a later Open shows the same Fate again.
        tab = Mathf.Clamp(index, 0, defs.Count - 1);
        for (int i = 0; i < tabs.Count; i++)
            if (tabs[i].Item2 != null) tabs[i].Item2.color = i == tab ? GoldHi : Muted;

        // Each selection destroys and rebuilds the ladders, so the ladders list is cleared with
        // them and Refresh only touches live objects.
        foreach (Transform child in body) UnityEngine.Object.Destroy(child.gameObject);
        ladders.Clear();
        HideTip();
        TreeWindow.Instance?.HideTooltip();

        Professions.Def d = defs[tab];
        // Right comes before Left, and a missing side is dropped. Two trades sit at -335 and +335;
        // a single one is centred at 0.
        Professions.Trade[] trades = new[] { d.Right, d.Left }.Where(t => t != null).ToArray();
        float colW = 670;
        for (int c = 0; c < trades.Length; c++)
            ladders.Add(BuildLadder(body, trades[c], (c - (trades.Length - 1) * 0.5f) * colW, true));
        Refresh();
    }

    private sealed class Ladder
    {
        public Professions.Trade Trade;
        public readonly List<Rung> Rungs = new List<Rung>();
        public readonly List<(Image Track, Image Fill, Image Glow)> Segs = new List<(Image, Image, Image)>();
        public float Bottom, Top;
        public TextMeshProUGUI Count;
        public float First;
    }

    private sealed class Rung
    {
        public Image Halo;
        public Image Body;   // the diamond's own stone: dark at rest, ember once it is lit
        public Image Base, Outline, LeftGlow, RightGlow;
        public TextMeshProUGUI Num; // "n/2": how many halves of the tier are open
        public Card A, B;
        public int State;    // 0 locked, 1 available, 2 taken
        public int Lit;      // how many branches of this diamond have a talent open
    }

    private sealed class Card
    {
        public Image Box, Selector;
        public TextMeshProUGUI Text;
        public int State;
        public bool Over;
    }

    /// <summary>One trade's ladder: a rail segment per rung, the rungs themselves and, in the full
    /// window, the trade's medal with its count plate and its name above the top rung.</summary>
    private static Ladder BuildLadder(RectTransform parent, Professions.Trade trade, float x, bool medal, float? railFrom = null)
    {
        // The full window leaves room under the first rung for the medal, so its rungs start at
        // 250. The popup's start at 37.
        Ladder ladder = new Ladder { Trade = trade, First = medal ? FirstRung : PopFirst };
        GameObject go = UiKit.Go("Ladder_" + trade.Id, parent);
        int count = trade.Nodes.Length;
        float medalY = 106f;
        // In the full window the rail starts one step above the medal's 106, at 178. In the popup
        // it starts at the given foot, or at the first rung when none is passed.
        ladder.Bottom = medal ? medalY + Step : railFrom ?? ladder.First;
        ladder.Top = ladder.First + (count - 1) * Step;
        UiKit.Rect(go, new Vector2(0.5f, 0), new Vector2(x, 0), new Vector2(LadderW, ladder.Top + CardH), new Vector2(0.5f, 0));

        // The rail: one segment per rung, from the rung below (or the rail's foot) up to this one.
        for (int i = 0; i < count; i++)
        {
            // Segment i runs from the previous rung to rung i. Segment 0 runs from the rail's foot
            // instead.
            float from = i == 0 ? ladder.Bottom : ladder.First + (i - 1) * Step;
            float to = ladder.First + i * Step;
            // A foot placed above the first rung would give a negative height, so that segment
            // collapses to zero.
            float len = Mathf.Max(0, to - from);

            Image glow = UiKit.Image(go.transform, "RailGlow" + i, UiKit.Ladder("rail-glow"), new Color(1, 1, 1, 0.45f), Image.Type.Filled);
            UiKit.Rect(glow.gameObject, new Vector2(0.5f, 0), new Vector2(0, from), new Vector2(26, len), new Vector2(0.5f, 0));
            Image track = UiKit.Image(go.transform, "RailTrack" + i, UiKit.Ladder("rail-track"), Color.white, Image.Type.Simple);
            UiKit.Rect(track.gameObject, new Vector2(0.5f, 0), new Vector2(0, from), new Vector2(16, len), new Vector2(0.5f, 0));
            Image fill = UiKit.Image(go.transform, "RailFill" + i, UiKit.Ladder("rail-fill"), Color.white, Image.Type.Filled);
            UiKit.Rect(fill.gameObject, new Vector2(0.5f, 0), new Vector2(0, from), new Vector2(16, len), new Vector2(0.5f, 0));

            foreach (Image img in new[] { glow, track, fill })
            {
                img.preserveAspect = false;
                img.raycastTarget = false;
            }
            // Only the glow and fill are filled images. They start empty, and Refresh sets how
            // much of each segment is reached.
            foreach (Image img in new[] { glow, fill })
            {
                img.fillMethod = Image.FillMethod.Vertical;
                img.fillOrigin = (int)Image.OriginVertical.Bottom;
                img.fillAmount = 0f;
            }
            ladder.Segs.Add((track, fill, glow));
        }

        for (int i = 0; i < count; i++)
            ladder.Rungs.Add(BuildRung(go.transform, trade, i, ladder.First + i * Step));

        if (!medal) return ladder;

        GameObject medalGo = UiKit.Go("Medal", go.transform);
        Transform face = medalGo.transform;
        UiKit.Rect(medalGo, new Vector2(0.5f, 0), new Vector2(0, medalY), new Vector2(MedalSize, MedalSize));
        ProfessionDock.Face(face, trade, MedalSize);

        GameObject plate = UiKit.Go("CountPlate", face);
        UiKit.Rect(plate, new Vector2(0.5f, 0), new Vector2(0, 4), new Vector2(62, 26), new Vector2(0.5f, 0.5f));
        UiKit.Stretch(UiKit.Image(plate.transform, "Bg", UiKit.White, new Color32(22, 18, 12, 245)).gameObject, 0, 0, 0, 0);
        Image edge = UiKit.Image(plate.transform, "Edge", UiKit.Outline, new Color32(201, 164, 90, 255), Image.Type.Sliced);
        UiKit.Stretch(edge.gameObject, 0, 0, 0, 0);
        edge.pixelsPerUnitMultiplier = 2f;
        ladder.Count = UiKit.Text(plate.transform, "Count", "", 16, GoldHi, TextAlignmentOptions.Center, true);
        UiKit.Stretch(ladder.Count.gameObject, 0, 0, 0, 0);
        ladder.Count.raycastTarget = false;
        ladder.Count.fontStyle = FontStyles.Bold;

        TextMeshProUGUI name = UiKit.Text(go.transform, "Name", trade.Shown, 26, Gold, TextAlignmentOptions.Center, true);
        // The name sits 62 above the top rung, clear of the top row of cards, which are 56 high.
        UiKit.Rect(name.gameObject, new Vector2(0.5f, 0), new Vector2(0, ladder.Top + 28 + 34), new Vector2(LadderW, 36));
        return ladder;
    }

    private static readonly Color HeadGold = new Color32(229, 197, 129, 255);

    /// <summary>
    /// Numbers beyond five fall back to plain digits.
    /// </summary>
    private static string Roman(int n) => n switch { 1 => "I", 2 => "II", 3 => "III", 4 => "IV", 5 => "V", _ => n.ToString() };

    private static Sprite shade, sheen;

    /// <summary>A flat white quad read through a vertical gradient: each sampled colour lands on its
    /// own row of the quad, so the colour the image is tinted with is shaded from bottom to top.</summary>
    private static Sprite Shade => shade ?? (shade = Gradient(new Color(0.62f, 0.62f, 0.62f, 1f), Color.white));
    private static Sprite SheenSprite => sheen ?? (sheen = Gradient(new Color(1f, 1f, 1f, 0f), Color.white));

    private static Sprite Gradient(Color bottom, Color top)
    {
        Texture2D tex = new Texture2D(4, 64, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < 64; y++)
        {
            // Row 0 takes the bottom colour and row 63 takes the top colour exactly, because the
            // step is y / 63.
            Color c = Color.Lerp(bottom, top, y / 63f);
            for (int x = 0; x < 4; x++) tex.SetPixel(x, y, c);
        }
        tex.Apply();
        // The texture is 4x64 at 100 pixels per unit. Its size only matters through the image's
        // own rect, since preserveAspect is off on the stone.
        return Sprite.Create(tex, new Rect(0, 0, 4, 64), new Vector2(0.5f, 0.5f), 100);
    }

    /// <summary>The dark core under the letter: without it the same red on deep bronze vanishes.</summary>
    private static void Underlay(TextMeshProUGUI t, float dilate = 0.35f)
    {
        // fontMaterial gives this text its own material instance, so the underlay does not change
        // other texts that share the font.
        Material m = t.fontMaterial;
        m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
        m.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0, 0, 0, 0.85f));
        m.SetFloat(ShaderUtilities.ID_UnderlayDilate, dilate);
        m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.5f);
        m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.6f);
    }

    private static Rung BuildRung(Transform parent, Professions.Trade trade, int i, float y)
    {
        Rung rung = new Rung
        {
            A = BuildCard(parent, trade, i, 0, new Vector2(-(CardW * 0.5f + Overlap), y), true),
            B = BuildCard(parent, trade, i, 1, new Vector2(CardW * 0.5f + Overlap, y), false)
        };

        // The stone between the two cards, with a faint halo behind it.
        GameObject seat = UiKit.Go("Stone" + i, parent);
        UiKit.Rect(seat, new Vector2(0.5f, 0), new Vector2(0, y), new Vector2(Dia, Dia));
        rung.Halo = UiKit.Image(seat.transform, "Halo", UiKit.SoftGlow, new Color(1, 0.55f, 0.15f, 0f));
        UiKit.Rect(rung.Halo.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * Dia * 1.35f);
        rung.Halo.raycastTarget = false;
        // Its own stone: a square turned a quarter turn, shaded from a darker base up to a lighter top.
        rung.Body = UiKit.Image(seat.transform, "Body", Shade, Color.white);
        UiKit.Rect(rung.Body.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.one * Dia * 0.63f);
        // Turned 45 degrees, the 44-wide square (70 * 0.63) spans about 62 corner to corner,
        // inside the 70 seat.
        rung.Body.rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
        rung.Body.raycastTarget = false;
        rung.Body.preserveAspect = false;

        Image Art(string sprite, bool hit)
        {
            Image img = UiKit.Image(seat.transform, sprite, UiKit.Ladder(sprite), Color.white);
            UiKit.Stretch(img.gameObject, 0, 0, 0, 0);
            img.raycastTarget = hit;
            img.preserveAspect = true;
            return img;
        }

        // Only the base art takes the mouse. It carries the tooltip hover, and the overlays above
        // it pass pointer events through.
        rung.Base = Art("diamond-base", true);
        rung.Outline = Art("diamond-available-outline", false);
        rung.LeftGlow = Art("diamond-left-glow", false);
        rung.RightGlow = Art("diamond-right-glow", false);
        rung.Num = UiKit.Text(seat.transform, "Num", "0/2", 22, Ink, TextAlignmentOptions.Center, true);
        UiKit.Stretch(rung.Num.gameObject, 0, 0, 0, 0);
        rung.Num.raycastTarget = false;
        // Held close, bold, and with a firm dark core so it reads on the stone.
        rung.Num.characterSpacing = -2.0f;
        rung.Num.fontStyle = FontStyles.Bold;
        Underlay(rung.Num, 0.5f);

        // Hovering the stone shows the tier's deed tooltip.
        int idx = i;
        Hover h = rung.Base.gameObject.AddComponent<Hover>();
        RectTransform stone = (RectTransform)seat.transform;
        h.Enter = () => ShowTip(trade, idx, stone);
        h.Exit = HideTip;
        return rung;
    }

    /// <summary>Some stones say the same thing twice in one place. Text that repeats earlier text
    /// is dropped: the second sight of it is the one that disappears.</summary>
    private static void Once(List<string> into, string line)
    {
        if (string.IsNullOrEmpty(line)) return;
        string key = Bare(line);
        // The comparison ignores markup, case and trailing punctuation. Two lines that differ only
        // in tint or a final period count as the same.
        foreach (string l in into) if (Bare(l) == key) return;
        into.Add(line);
    }

    /// <summary>The same sense measured off its markup and its punctuation: tints and links repeat
    /// what costs nothing, so they cannot count as a difference between two lines.</summary>
    private static string Bare(string s)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
        bool inTag = false;
        foreach (char c in s)
        {
            if (c == '<') inTag = true;
            else if (c == '>') inTag = false;
            else if (!inTag) sb.Append(char.ToLowerInvariant(c));
        }
        // Trimming order: whitespace first, then any trailing run of periods, exclamation marks
        // and spaces. "Gain 5!" and "gain 5" both become "gain 5".
        return sb.ToString().Trim().TrimEnd('.', '!', ' ');
    }

    /// <summary>The line under a diamond's own talent: a link to a wiki page that holds the
    /// talent's described effects.</summary>
    private static string Line(Professions.Trade trade, Professions.Node node, int k, Professions.Option opt)
    {
        List<string> lines = new List<string>();

        // Per effect, its mechanic line first, then its described amount.
        foreach (Mod m in opt.Mods)
        {
            if (MechanicWithAmount.TryGetValue(m.Key, out var mech))
                Once(lines, L.Id("mech." + m.Key + ".text", mech.Line));
            Once(lines, StatText.DescribeAll(new[] { m }));
        }
        if (opt.Extra != null) Once(lines, opt.Told);
        // The link key is unique per trade, node and option index. The wiki entry and the card's
        // link must use the same string.
        string link = "prof:" + trade.Id + "/" + node.Id + "/" + k;
        Wiki.Ensure(link, opt.Name, string.Join("\n", lines));
        return "<link=\"" + link + "\">" + opt.Shown + "</link>";
    }

    private static Card BuildCard(Transform parent, Professions.Trade trade, int i, int k, Vector2 at, bool left)
    {
        Professions.Node node = trade.Nodes[i];
        Professions.Option opt = node[k];
        Card card = new Card();

        GameObject go = UiKit.Go("Card" + i + "_" + k, parent);
        UiKit.Rect(go, new Vector2(0.5f, 0), at, new Vector2(CardW, CardH));
        // Its own depth, pinned to the card rather than to whatever else is in the window's rect.
        UiKit.SurfaceShadow(go.transform, 0);

        // One card skin for both tiles at each diamond.
        card.Box = UiKit.Image(go.transform, "Row", UiKit.Ctl("option-normal", RowBorder), Color.white, Image.Type.Sliced);
        UiKit.Stretch(card.Box.gameObject, 0, 0, 0, 0);
        card.Box.preserveAspect = false;
        card.Box.raycastTarget = true;
        // One shared skin, mirrored on the right: the tile itself points at the diamond.
        if (!left) card.Box.rectTransform.localScale = new Vector3(-1, 1, 1);

        // The selector rune at the tile's outer edge.
        card.Selector = UiKit.Image(go.transform, "Selector", UiKit.Ctl("selector-normal"), Color.white);
        card.Selector.preserveAspect = true;
        card.Selector.raycastTarget = false;
        RectTransform sr = card.Selector.rectTransform;
        sr.anchorMin = sr.anchorMax = new Vector2(left ? 0 : 1, 0.5f);
        sr.pivot = new Vector2(0.5f, 0.5f);
        sr.anchoredPosition = new Vector2(left ? 22 : -22, 0);
        sr.sizeDelta = new Vector2(26, 26);

        // The whole talent line is one link, the combat tree's own shape.
        float cornerInset = left ? 46f : 26f;
        float edgeInset = left ? 26f : 46f;
        bool off = DisabledTalents.Talent(trade.Id, node.Id, k);
        // A turned-off talent opens with a line about the server and then says what the
        // talent says when it is not turned off.
        string body = Line(trade, node, k, opt);
        if (off)
        {
            Wiki.Ensure("prof:off", "Talent turned off",
                "The server admin turned this talent off. It cannot be taken, and one already taken does nothing while it is off.");
            body = "<link=\"prof:off\">" + L.Id("ui.prof.talent-turned-off", "Talent turned off") + "</link>\n<size=13>" + body + "</size>";
        }
        card.Text = UiKit.Text(
            go.transform,
            "Text",
            body,
            16,
            RowTitleC,
            left
                ? TextAlignmentOptions.MidlineRight
                : TextAlignmentOptions.MidlineLeft,
            false);
        RectTransform tr = card.Text.rectTransform;
        tr.anchorMin = Vector2.zero;
        tr.anchorMax = Vector2.one;
        tr.pivot = new Vector2(0.5f, 0.5f);
        tr.offsetMin = new Vector2(cornerInset, 4);
        tr.offsetMax = new Vector2(-edgeInset, -4);
        card.Text.enableAutoSizing = true;
        card.Text.fontSizeMin = 12.5f;
        card.Text.fontSizeMax = 16f;
        card.Text.overflowMode = TextOverflowModes.Ellipsis;
        card.Text.raycastTarget = false;
        // Term hover is attached only when the text carries a link, and only while the tree window
        // exists to host it.
        if (card.Text.text.Contains("<link") && TreeWindow.Instance != null)
            TermSense.Attach(card.Text, TreeWindow.Instance).Underline();
        if (off)
        {
            // The badge sits where the selector rune does, on the tile's outer edge.
            TextMeshProUGUI badge = UiKit.Text(go.transform, "Off", "!", 22, new Color(0.93f, 0.25f, 0.2f), TextAlignmentOptions.Center, true);
            RectTransform rb = badge.rectTransform;
            rb.anchorMin = rb.anchorMax = new Vector2(left ? 0f : 1f, 0.5f);
            rb.pivot = new Vector2(0.5f, 0.5f);
            rb.anchoredPosition = new Vector2(left ? 22 : -22, 0);
            rb.sizeDelta = new Vector2(26, 26);
            badge.raycastTarget = false;
            // A turned-off talent's text darkens: the option is defunct.
            card.Text.color = new Color(
                RowTitleC.r * 0.55f,
                RowTitleC.g * 0.55f,
                RowTitleC.b * 0.55f,
                0.75f);
        }

        Hover h = go.AddComponent<Hover>();
        // A turned-off talent cannot be picked, but right-click still reaches Drop, so one already
        // taken can be dropped.
        h.Click = () => { if (!off) Pick(trade, node, k); };
        h.Alt = () => Drop(trade, node, k);
        h.Enter = () =>
        {
            card.Over = true;
            Paint(card, card.State);
        };
        h.Exit = () =>
        {
            card.Over = false;
            Paint(card, card.State);
        };

        return card;
    }

    private static TextMeshProUGUI Line(Transform parent, string name, float size, Color color, bool title)
    {
        TextMeshProUGUI t = UiKit.Text(parent, name, "", size, color, TextAlignmentOptions.TopLeft, title);
        t.raycastTarget = false;
        t.textWrappingMode = TextWrappingModes.Normal;
        return t;
    }

    private static LayoutElement Size(GameObject go, float w, float h, float flex = -1)
    {
        LayoutElement le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
        if (w >= 0) le.minWidth = le.preferredWidth = w;
        if (h >= 0) le.minHeight = le.preferredHeight = h;
        if (flex >= 0) le.flexibleWidth = flex;
        return le;
    }

    // ------------------------------------------------------------------ tooltip

    private const float TipW = 360f;
    private const float Pad = 18f;
    private static RectTransform tip;
    private static RectTransform tipContent;
    private static TextMeshProUGUI tipTitle, tipSub, tipState;

    private static void BuildTip()
    {
        // The deed's title, the tier it unlocks, a progress bar per road, and the tier's state.
        tip = RefinedUI.Window(shell.transform, "DeedTip", TipW, MedalSize, out tipTitle, "");
        tip.anchorMax = tip.anchorMin = new Vector2(0.5f, 0.5f);
        tip.pivot = new Vector2(0.5f, 0);
        foreach (Graphic g in tip.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;

        GameObject content = UiKit.Go("Content", tip);
        tipContent = (RectTransform)content.transform;
        tipContent.anchorMin = new Vector2(0, 1);
        tipContent.anchorMax = new Vector2(1, 1);
        tipContent.pivot = new Vector2(0.5f, 1);
        tipContent.offsetMin = new Vector2(0, 0);
        // The content starts 56 below the top, under the window's title. ShowTip adds CardH (56)
        // back when sizing the tip, so the two must move together.
        tipContent.offsetMax = new Vector2(0, -56f);

        VerticalLayoutGroup vlg = content.AddComponent<VerticalLayoutGroup>();
        vlg.padding = new RectOffset(18, 18, 10, 16);
        vlg.spacing = 7;
        vlg.childAlignment = TextAnchor.UpperLeft;
        vlg.childControlWidth = vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        ContentSizeFitter fitter = content.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        tipSub = Line(content.transform, "Sub", 14, RefinedUI.Muted, false);

        tipRoads[0] = BuildRoad(content.transform, "RoadA", false);
        tipRoads[1] = BuildRoad(content.transform, "RoadB", true);

        // The rule line between the roads and the state.
        Size(UiKit.Image(content.transform, "Rule", UiKit.White, new Color32(101, 90, 62, 255)).gameObject, -1, 1);

        tipState = Line(content.transform, "State", 14, RefinedUI.Muted, false);
        tip.gameObject.SetActive(false);
    }

    private class RoadRow
    {
        public GameObject Root, Split;
        public TextMeshProUGUI Name, Hint, Count;
        public Image Fill;
    }

    private static readonly RoadRow[] tipRoads = new RoadRow[2];

    private static RoadRow BuildRoad(Transform parent, string name, bool titled)
    {
        RoadRow row = new RoadRow();
        row.Root = UiKit.Go(name, parent);
        VerticalLayoutGroup vlg = row.Root.AddComponent<VerticalLayoutGroup>();
        vlg.spacing = 7;
        vlg.childAlignment = TextAnchor.UpperLeft;
        vlg.childControlWidth = vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        ContentSizeFitter fitter = row.Root.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        if (titled)
        {
            row.Split = UiKit.Image(row.Root.transform, "Split", UiKit.White, new Color32(101, 90, 62, 160)).gameObject;
            Size(row.Split, -1, 1);
            row.Name = Line(row.Root.transform, "Name", 15, RefinedUI.Gold, false);
        }
        row.Hint = Line(row.Root.transform, "Hint", 17, RefinedUI.Ink, false);

        GameObject pr = UiKit.Go("Progress", row.Root.transform);
        HorizontalLayoutGroup hlg = pr.AddComponent<HorizontalLayoutGroup>();
        hlg.spacing = Overlap;
        hlg.childAlignment = TextAnchor.MiddleLeft;
        hlg.childControlWidth = hlg.childControlHeight = true;
        hlg.childForceExpandWidth = false;
        hlg.childForceExpandHeight = false;
        GameObject bar = UiKit.Go("Bar", pr.transform);
        Size(bar, -1, 10, 1);
        Image track = UiKit.Image(bar.transform, "Track", UiKit.White, new Color32(14, 20, 23, 255));
        UiKit.Stretch(track.gameObject, 0, 0, 0, 0);
        row.Fill = UiKit.Image(bar.transform, "Fill", RefinedUI.ExperienceFill, Color.white, Image.Type.Filled);
        UiKit.Stretch(row.Fill.gameObject, 0, 0, 0, 0);
        row.Fill.preserveAspect = false;
        row.Fill.fillMethod = Image.FillMethod.Horizontal;
        row.Fill.fillOrigin = (int)Image.OriginHorizontal.Left;
        Image brim = UiKit.Image(bar.transform, "Edge", UiKit.Outline, new Color32(128, 115, 77, 255), Image.Type.Sliced);
        UiKit.Stretch(brim.gameObject, 0, 0, 0, 0);
        brim.pixelsPerUnitMultiplier = 2f;
        brim.raycastTarget = false;
        row.Count = UiKit.Text(pr.transform, "Count", "", 15, RefinedUI.Ink, TextAlignmentOptions.MidlineRight, false);
        row.Count.textWrappingMode = TextWrappingModes.NoWrap;
        row.Count.raycastTarget = false;
        return row;
    }

    private static void ShowTip(Professions.Trade trade, int i, RectTransform stone)
    {
        if (shell == null) return;
        if (tip == null) BuildTip();
        Progress p = Progress.Current;
        Player player = Player.m_localPlayer;

        // Tier i's deed, milestone and halves are all looked up by the same index. A missing deed
        // or milestone gives null and empty text rather than an exception.
        Deeds.Rule deed = Deeds.Of(trade.Id).ElementAtOrDefault(i);
        Professions.Deed milestone = i < trade.Deeds.Length ? trade.Deeds[i] : null;
        int points = Professions.Halves(p, trade.Id, i);
        Deeds.Rule second = deed?.Alt;
        int n = Deeds.Of(trade.Id).ElementAtOrDefault(i)?.Need ?? 0;
        int have = deed != null && player != null ? Deeds.Count(player, trade.Id, deed.Counter) : 0;
        bool road = deed?.Lines != null && deed.Lines.Length > 1;
        // A deed with several lines counts as done by its road. Otherwise it is done once the
        // counter reaches a positive need.
        bool done = road ? Deeds.RoadDone(player, deed) : n > 0 && have >= n;
        // Repeat mode applies when the tier already has a half, its deed is done, and there is no
        // second road to open the second half.
        bool repeat = points != 0 && done && second == null;
        // The number beside a repeated deed is the next lap measured from the start of this one.
        int earner = n <= 0 ? 0 : repeat ? Mathf.Min(have - n, n) : Mathf.Min(have, n);
        // Picked means the deed is met but the tier still has no half, which the state text
        // explains as waiting on earlier tiers.
        bool picked = points == 0 && (done || (second != null && Deeds.RoadDone(player, second)));

        tipTitle.text = milestone != null ? milestone.Shown : "";
        tipSub.text = string.Format(L.Id("ui.prof.deed-unlocks", "Deed {0} · unlocks \"{1}\""), Roman(i + 1), trade.Nodes[i].Shown);

        tipRoads[0].Hint.text = milestone != null ? milestone.Told : "";
        tipRoads[0].Fill.fillAmount = road ? Deeds.Share(player, deed) : (n > 0 ? Mathf.Clamp01((float)earner / n) : 0);
        tipRoads[0].Count.text = road ? Deeds.Tally(player, deed)
            : n <= 0 ? "" : (repeat ? L.Id("ui.prof.repeat", "repeat") + ": " : "") + $"{earner} / {n}";
        tipRoads[1].Root.SetActive(second != null);
        if (second != null)
        {
            // The second road counts its own kind of deed toward the diamond's second talent.
            int secondEarned = player != null ? Mathf.Min(Deeds.Count(player, trade.Id, second.Counter), second.Need) : 0;
            tipRoads[1].Name.text = L.Id("ui.prof.second-road", "Second road") + ": " + second.Shown;
            tipRoads[1].Hint.text = second.Told;
            tipRoads[1].Fill.fillAmount = second.Need > 0 ? Mathf.Clamp01((float)secondEarned / second.Need) : 0f;
            tipRoads[1].Count.text = $"{secondEarned} / {second.Need}";
        }

        tipState.text = points >= 2 ? L.Id("ui.prof.both-talents-of-the-tier", "Both talents of the tier are open")
            : points == 1 ? (second != null ? L.Id("ui.prof.first-talent-other-road", "First talent unlocked. Walk the other road for the second.") : L.Id("ui.prof.first-talent-repeat", "First talent unlocked. Repeat the milestone for the second."))
            : picked ? L.Id("ui.prof.done-the-tier-opens-after", "Done - the tier opens after the earlier ones")
            : second != null ? L.Id("ui.prof.walk-either-road", "Walk either road - the tier and its first talent will open")
            : L.Id("ui.prof.complete-the-deed", "Complete the deed - the tier and its first talent will open");
        tipState.color = points > 0 ? RowGood : RefinedUI.Muted;

        tip.gameObject.SetActive(true);
        tip.SetAsLastSibling();
        // The layout is rebuilt now, so the content height read on the next line reflects the new
        // texts.
        LayoutRebuilder.ForceRebuildLayoutImmediate(tipContent);
        tip.sizeDelta = new Vector2(TipW, CardH + tipContent.rect.height);

        RectTransform host = (RectTransform)shell.transform;
        Vector3 top = stone.TransformPoint(new Vector3(0, stone.rect.height * 0.5f, 0));
        Vector2 pos = host.InverseTransformPoint(top);
        float h = tip.sizeDelta.y;
        float hostH = host.rect.height * 0.5f;
        // The tip goes above the stone when it fits under the screen top with an 8 margin.
        // Otherwise it flips below the stone, with its pivot at its top edge.
        if (pos.y + 10 + h > hostH - 8)
        {
            Vector3 bottom = stone.TransformPoint(new Vector3(0, -stone.rect.height * 0.5f, 0));
            pos = host.InverseTransformPoint(bottom);
            tip.pivot = new Vector2(0.5f, 1);
            pos.y -= 10;
        }
        else
        {
            tip.pivot = new Vector2(0.5f, 0);
            pos.y += 10;
        }
        // This keeps the 360-wide tip 8 inside either screen edge.
        float half = host.rect.width * 0.5f - TipW * 0.5f - 8;
        pos.x = Mathf.Clamp(pos.x, -half, half);
        tip.anchoredPosition = pos;
    }

    private static void HideTip()
    {
        if (tip != null) tip.gameObject.SetActive(false);
    }

    // ------------------------------------------------------------------ actions & refresh

    /// <summary>The core's own chooser takes the click; when it refuses, the player is told which
    /// deed the talent still waits for.</summary>
    private static void Pick(Professions.Trade trade, Professions.Node node, int k)
    {
        Progress p = Progress.Current;
        if (p == null) return;
        if (Professions.Has(p, trade, node, k)) return;
        if (!Professions.Choose(p, trade.Id, node.Id, k))
        {
            // The node's slot in the trade is the tier index, the same index the deeds and halves
            // are looked up by.
            int slot = Array.IndexOf(trade.Nodes, node);
            bool other = Deeds.Of(trade.Id).ElementAtOrDefault(slot)?.Alt != null;
            // No halves means the tier itself is closed. Otherwise only the second talent is
            // missing, and the message names the road or repeat that opens it.
            string why = Professions.Halves(p, trade.Id, slot) == 0
                ? string.Format(L.Id("ui.prof.tier-opens-with-its-own", "{0}: tier {1} opens with its own deed"), trade.Shown, Roman(slot + 1))
                : string.Format(other
                    ? L.Id("ui.prof.second-talent-other-road", "{0}: the second talent of tier {1} opens with the other road")
                    : L.Id("ui.prof.second-talent-repeat", "{0}: the second talent of tier {1} opens with a repeat deed"),
                    trade.Shown, Roman(slot + 1));
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why);
            return;
        }
        Sfx.RuneFlip();
        ProfStats.Took(Player.m_localPlayer, trade.Id, node.Id, k);
        AfterChange();
    }

    private static void Drop(Professions.Trade trade, Professions.Node node, int k)
    {
        Progress p = Progress.Current;
        if (p == null || !Professions.Has(p, trade, node, k)) return;
        Professions.Drop(p, trade.Id, node.Id, k);
        Sfx.Unpick();
        AfterChange();
    }

    private static void AfterChange()
    {
        Refresh();
        ProfessionRing.Refresh();
        TreeWindow.Instance?.Refresh();
        TreeWindow.Instance?.HideTooltip();
    }

    public static void Refresh()
    {
        if (!IsOpen) return;
        Progress p = Progress.Current;
        Player player = Player.m_localPlayer;

        foreach (Ladder ladder in ladders)
        {
            Professions.Trade trade = ladder.Trade;
            int points = Professions.Points(p, trade.Id);
            // The taken talents of every diamond, read once per ladder; a diamond with none is
            // absent from it.
            Dictionary<string, int> bits = Professions.Bits(p, trade.Id);
            for (int i = 0; i < ladder.Rungs.Count; i++)
            {
                Rung rung = ladder.Rungs[i];
                Professions.Node node = trade.Nodes[i];
                // A node with nothing taken is absent from the map, and TryGetValue leaves taken
                // at 0.
                bits.TryGetValue(node.Id, out int taken);

                int halved = Professions.Halves(p, trade.Id, i);
                // Bit 0 is the left talent and bit 1 the right, so lit counts the taken talents, 0
                // to 2. A value of 3 gives 2.
                int lit = (taken & 1) + ((taken >> 1) & 1);
                // Rung state: 0 while no half is open, 1 while open halves exceed the talents
                // taken, 2 once every open half is used.
                rung.State = halved == 0 ? 0 : lit < halved ? 1 : 2;
                rung.Outline.enabled = rung.State == 1;
                rung.LeftGlow.enabled = (taken & 1) != 0;
                rung.RightGlow.enabled = (taken & 2) != 0;
                // The number on the stone is how many halves of this tier are open.
                rung.Num.text = $"{halved}/2";
                rung.Lit = lit;
                rung.Body.color = lit == 2 ? new Color32(150, 72, 24, 255)
                    : lit == 1 ? new Color32(96, 52, 22, 255)
                    : rung.State == 1 ? new Color32(70, 58, 36, 255)
                    : new Color32(40, 43, 47, 255);
                rung.Num.color = halved == 0 ? LockInk : Ink;

                // The two branches of a diamond are painted independently: one taken, the other
                // still open while halves remain.
                for (int k = 0; k < 2; k++)
                {
                    // Card state: 3 for a taken talent. Otherwise the card shares the rung's
                    // state, so an untaken card goes to 2 when the other talent already used the
                    // only open half.
                    int s = (taken & (1 << k)) != 0 ? 3 : halved == 0 ? 0 : lit < halved ? 1 : 2;
                    Paint(k == 0 ? rung.A : rung.B, s);
                }
            }
            // Fillable rail: segments below the reached tier are full, the next one shows the
            // share of its opening deed, and those above are empty.
            for (int i = 0; i < ladder.Segs.Count; i++)
            {
                float h;
                // Segments below the reached tier count are full, and the one at the count shows
                // its opening deed's share. With 2 points, segments 0 and 1 are full and segment 2
                // is partial.
                if (points > i) h = 1f;
                else if (points == i)
                {
                    Deeds.Rule opening = Deeds.Of(trade.Id).ElementAtOrDefault(i);
                    h = opening != null && player != null ? Deeds.TierShare(player, opening) : 0f;
                }
                else h = 0f;
                ladder.Segs[i].Fill.fillAmount = h;
                ladder.Segs[i].Glow.fillAmount = h;
            }
            if (ladder.Count != null)
                ladder.Count.text = $"{Professions.TotalHalves(p, trade.Id)} / {trade.Nodes.Length * 2}";
        }
    }

    private static void Paint(Card c, int state)
    {
        c.State = state;
        // Hover highlights only cards that are open to pick. Locked and taken cards ignore the
        // mouse for their look.
        bool open = state == 1 || state == 2;
        bool hot = c.Over && open;
        string box = state == 3 ? "option-selected"
            : hot || state == 1 ? "option-hover"
            : "option-normal";
        c.Box.sprite = UiKit.Ctl(box, RowBorder);
        // Dimmed while the talent is still locked.
        c.Box.color = state == 0 ? new Color(0.72f, 0.72f, 0.72f, 1f) : Color.white;
        c.Selector.sprite = UiKit.Ctl(state == 3 ? "selector-selected" : hot ? "selector-hover" : "selector-normal");
        c.Selector.color = state == 0 ? new Color(1, 1, 1, 0.35f) : Color.white;

        // The type itself carries the talent's state.
        switch (state)
        {
            case 3:
                c.Text.color = RowGood;
                break;
            case 1:
                c.Text.color = RowTitleOnC;
                break;
            case 2:
                c.Text.color = RowTitleC * new Color(0.85f, 0.85f, 0.85f, 1f);
                break;
            default:
                c.Text.color = RowDimC * new Color(0.75f, 0.75f, 0.75f, 1f);
                break;
        }
    }

    private static readonly Color RowTitleC = new Color32(220, 211, 184, 255);
    private static readonly Color RowTitleOnC = new Color32(234, 211, 145, 255);
    private static readonly Color RowGood = RefinedUI.Good;
    private static readonly Color RowDimC = new Color32(154, 163, 166, 255);
    private static readonly Vector4 RowBorder = new Vector4(12, 12, 12, 12);

    /// <summary>Mechanics that carry their own line beside the described amount.</summary>
    private static readonly Dictionary<Stat, (string Title, string Line)> MechanicWithAmount =
        new Dictionary<Stat, (string, string)>
        {
            { Stat.MassPickupRadius, ("Mass Gathering", "One press harvests every plant of the same kind and picks up every item of the same kind from the ground around you.") }
        };

    /// <summary>The breathing of whatever is on offer: the selector of each pickable talent, and
    /// the outline plus a faint halo on a diamond reached but not taken. Lit diamonds glow warmer
    /// the more of them is taken.</summary>
    private static void Animate()
    {
        float t = Time.unscaledTime;
        // s runs 0..1 with a period of 2 seconds on unscaled time, so the breathing keeps going
        // while the game is paused.
        float s = 0.5f * (1f + Mathf.Sin(t * Mathf.PI));
        // Outline and selector alpha pulse between 0.65 and 1.
        float a = Mathf.Lerp(0.65f, 1f, s);
        foreach (Ladder ladder in ladders)
        {
            foreach (Rung rung in ladder.Rungs)
            {
                if (rung.State == 1) rung.Outline.color = new Color(1, 1, 1, a);
                // The slow warmth of a lit diamond's halo, stronger the more of the stone is alight.
                rung.Halo.color = new Color(1, 0.6f, 0.2f, rung.Lit == 2 ? 0.28f + 0.06f * s
                    : rung.Lit == 1 ? 0.16f + 0.04f * s
                    : rung.State == 1 ? 0.1f * a : 0);
                foreach (Card c in new[] { rung.A, rung.B })
                    if (c.State == 1 && !c.Over) c.Selector.color = new Color(1, 1, 1, a);
            }
            // The glow of every rail segment breathes.
            foreach ((Image track, Image fill, Image glow) seg in ladder.Segs)
                seg.glow.color = new Color(1, 1, 1, 0.3f + 0.12f * s);
        }
    }

    private sealed class Breath : MonoBehaviour
    {
        /// <summary>
        /// Any exception from Animate is dropped, so it never leaves Update. Each object with
        /// Breath animates every ladder, not only its own.
        /// </summary>
        private void Update() { try { Animate(); } catch { } }
    }

    private class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public Action Enter, Exit, Click, Alt;
        public void OnPointerEnter(PointerEventData e) => Enter?.Invoke();
        public void OnPointerExit(PointerEventData e) => Exit?.Invoke();
        public void OnPointerClick(PointerEventData e)
        {
            // Only the left and right buttons act. A middle click does nothing.
            if (e.button == PointerEventData.InputButton.Left) Click?.Invoke();
            else if (e.button == PointerEventData.InputButton.Right) Alt?.Invoke();
        }
    }
}
