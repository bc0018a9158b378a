using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>Always-on status widget beside the minimap: level + free-point badge; click toggles
/// window.</summary>
public class HudWidget : MonoBehaviour
{
    public static HudWidget Instance;

    private GameObject root;
    internal RectTransform PanelRect => panel;
    private RectTransform panel;
    private Diamond mainDiamond, craftDiamond;
    private float nextRefresh;
    private Vector2 basePos;
    private float nextDodge;
    private float nextCount;
    private int mainAvail;
    private int craftAvail;
    private bool craftReveal;
    private Progress countedFor;

    // Accumulated per bucket, spill when the next earning lands: one floater per surge.
    private const float FloatLife = 1.6f, FloatRise = 38f, FloatQuiet = 0.25f, FloatGather = 0.8f, FloatEvery = 1.2f;
    // A burst reads as ONE number, never a stack of +1s.
    private const float FloatJoin = 0.45f;
    private readonly List<Floater> floaters = new();
    private readonly double[] xpPending = new double[2];
    private readonly float[] xpSince = { -1f, -1f };
    private readonly float[] xpLast = new float[2];
    private readonly float[] xpShown = { -99f, -99f };
    private static readonly Vector3[] corners = new Vector3[4];

    /// <summary>One skill earning; <paramref name="craft"/> routes it to the crafting diamond.</summary>
    public static void XpGained(bool craft, double amount)
    {
        // Zero, negative, NaN and infinite gains are ignored so the pending sum stays finite.
        if (Instance == null || amount <= 0 || double.IsNaN(amount) || double.IsInfinity(amount)) return;
        int k = craft ? 1 : 0;
        float now = Time.unscaledTime;
        // -1 marks an idle bucket; the first gain of a batch starts its gather clock.
        if (Instance.xpSince[k] < 0) Instance.xpSince[k] = now;
        Instance.xpPending[k] += amount;
        Instance.xpLast[k] = now;
    }

    private void TickFloaters()
    {
        float now = Time.unscaledTime;
        for (int k = 0; k < 2; k++)
        {
            // Under one whole point nothing is shown yet; the fraction keeps collecting until it
            // reaches 1.
            if (xpSince[k] < 0 || xpPending[k] < 1) continue;
            // Due once the earnings pause for FloatQuiet, or once the batch has gathered for
            // FloatGather even if gains keep arriving, so a steady trickle still shows every 0.8 s
            // at most.
            bool due = now - xpLast[k] >= FloatQuiet || now - xpSince[k] >= FloatGather;
            // Capped at one billion so the cast to int cannot overflow; anything above the cap
            // stays pending for a later spill. A pending 2.7 spills as 2, leaving 0.7 to carry.
            int spill = (int)Math.Min(xpPending[k], 1_000_000_000);
            // A living floater of this kind absorbs the spill, even a moment after it started rising.
            Floater add = null;
            foreach (var f in floaters)
                if (f.Craft == (k == 1) && now - f.Born < FloatJoin) add = f;
            if (add != null)
            {
                add.Amount += spill;
                add.Text.text = Say(add.Amount);
            }
            else
            {
                // Not yet due, or a floater of this kind appeared less than FloatEvery ago: keep
                // accumulating and try next frame.
                if (!due || now - xpShown[k] < FloatEvery) continue;
                Diamond d = k == 1 ? craftDiamond : mainDiamond;
                if (d == null || !d.Rect.gameObject.activeInHierarchy)
                {
                    // The diamond isn't shown — the gain can't play out there, so drop it
                    // instead of batching it into one blip on return.
                    xpPending[k] = 0;
                    xpSince[k] = -1f;
                    continue;
                }
                floaters.Add(Spawn(d, spill));
                xpShown[k] = now;
            }
            xpPending[k] -= spill;
            // The remainder's gather window starts over now; at or near zero the bucket goes idle,
            // marked by -1.
            xpSince[k] = xpPending[k] > 0.0001 ? now : -1f;
        }
        for (int n = floaters.Count - 1; n >= 0; n--)
        {
            var f = floaters[n];
            float t = (now - f.Born) / FloatLife;
            // A floater destroyed elsewhere (e.g. by Rebuild) is dropped from the list along with
            // expired ones.
            if (f.Rect == null || t >= 1f)
            {
                if (f.Rect != null) Destroy(f.Rect.gameObject);
                floaters.RemoveAt(n);
                continue;
            }
            // Quadratic ease-out: t = 0.5 gives 0.75 of the full rise.
            float ease = 1f - (1f - t) * (1f - t); // fast out of the gate, tails off
            f.Rect.anchoredPosition = f.From + new Vector2(0, (f.Down ? -1f : 1f) * FloatRise * ease);
            float pop = Mathf.Clamp01((now - f.Born) / 0.15f); // lands bigger than it sits
            f.Rect.localScale = Vector3.one * Mathf.Lerp(1.3f, 1f, pop);
            // Fades in over the first 0.1 s and fades out over the last 35% of its life; at t =
            // 0.825 alpha is 0.5.
            f.Group.alpha = Mathf.Clamp01((now - f.Born) / 0.10f) * (t > 0.65f ? 1f - (t - 0.65f) / 0.35f : 1f);
        }
    }

    private static string Say(int amount) => string.Format(L.Id("ui.hud.xp-gain", "+{0} XP"), amount);

    private Floater Spawn(Diamond d, int amount)
    {
        d.Rect.GetWorldCorners(corners);
        // Floats downward when the diamond's top edge is within 62 scaled pixels of the screen
        // top, so the text stays on screen.
        bool down = Screen.height - corners[1].y < 62f * Mathf.Max(0.01f, d.Rect.lossyScale.y);
        var go = new GameObject(d.Craft ? "CraftXpGain" : "XpGain", typeof(RectTransform), typeof(CanvasGroup));
        var rt = (RectTransform)go.transform;
        rt.SetParent(panel, false);
        rt.sizeDelta = new Vector2(140, 26);
        // Starts 40 units above or below the diamond's centre, the same direction it then moves.
        Vector2 from = d.Rect.anchoredPosition + new Vector2(0, (down ? -1f : 1f) * 40f);
        rt.anchoredPosition = from;
        var g = go.GetComponent<CanvasGroup>();
        // The floater never catches clicks meant for the diamond underneath.
        g.blocksRaycasts = false;
        g.interactable = false;
        // Starts invisible; TickFloaters fades it in.
        g.alpha = 0;
        // Above the diamond (below it near the top edge), never over it: the badge is the level readout.
        var text = UiKit.Text(rt, "Text", Say(amount), 19,
            d.Craft ? new Color(0.62f, 0.86f, 1f) : new Color(1f, 0.87f, 0.45f),
            TextAlignmentOptions.Center, true);
        UiKit.Stretch(text.gameObject);
        text.raycastTarget = false;
        text.fontStyle = FontStyles.Bold;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        return new Floater { Rect = rt, Text = text, Group = g, Born = Time.unscaledTime, Craft = d.Craft, Down = down, Amount = amount, From = from };
    }

    private const float HudSize = 64f;

    /// <summary>Level + skill points, two per-skill diamonds: the free-point badge pulses while points
    /// are unspent, and an XP-progress ring with the level shows otherwise.</summary>
    private class Diamond
    {
        public RectTransform Rect;
        public Image levelBg, levelFrame, xpTrack, xpFill, pointsBg, pointsFrame, pointsIcon, glow;
        public TextMeshProUGUI number;
        public bool Craft;
        public int lastFree = -1, lastLevel = -1;
        public float lastFrac = -1f;
    }

    private sealed class Floater
    {
        public RectTransform Rect;
        public TextMeshProUGUI Text;
        public CanvasGroup Group;
        public float Born;
        public bool Craft;
        public bool Down;
        public int Amount;
        public Vector2 From;
    }

    /// <summary>Clamps a wanted position so a panel of width/height <paramref name="w"/>×<paramref name="h"/>
    /// stays inside its canvas.</summary>
    private static Vector2 Inside(RectTransform panel, Vector2 want, float w, float h)
    {
        // Without a parent canvas, or before it has a size, the wanted position is returned
        // unchanged.
        var canvas = panel != null ? panel.GetComponentInParent<Canvas>() : null;
        var cr = canvas != null ? canvas.transform as RectTransform : null;
        if (cr == null) return want;
        var size = cr.rect.size;
        if (size.x <= 1f || size.y <= 1f || w <= 0f || h <= 0f) return want;
        // The anchor's offset from the canvas's bottom-left corner; the limits are shifted by it
        // because anchoredPosition is measured from the anchor. With a top-right anchor on a
        // 1920×1080 canvas and w = 136, x is clamped to [-1852, -68].
        float px = panel.anchorMin.x * size.x, py = panel.anchorMin.y * size.y;
        return new Vector2(Mathf.Clamp(want.x, -px + w * 0.5f, size.x - px - w * 0.5f),
                           Mathf.Clamp(want.y, -py + h * 0.5f, size.y - py - h * 0.5f));
    }

    /// <summary>Live width of the minimap's panel (= width of the minimap slot), to dock beside it.</summary>
    private static float MinimapWidth()
    {
        var m = Minimap.instance;
        var mr = m != null ? m.m_smallRoot : null;
        var rt = mr != null ? mr.GetComponent<RectTransform>() : null;
        if (rt == null) return 280f;
        // World width, so minimap scaling is included; widths of 40 or less count as not laid out
        // yet and fall back to 280.
        float w = rt.rect.width * Mathf.Abs(rt.lossyScale.x);
        return w > 40f ? w : 280f;
    }

    /// <summary>Minimap panel's left edge + top edge in canvas units (canvas is scale-matched),
    /// or <c>null</c> if the minimap isn't up yet.</summary>
    private Vector2? MinimapTopLeft()
    {
        var m = Minimap.instance;
        var mr = m != null ? m.m_smallRoot : null;
        var rt = mr != null ? mr.GetComponent<RectTransform>() : null;
        if (rt == null) return null;
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        var cam = rt.GetComponentInParent<Canvas>()?.worldCamera;
        var screen = RectTransformUtility.WorldToScreenPoint(cam, c[1]); // TL corner
        // Dividing screen pixels by the root's scale gives units of this HUD's canvas.
        float s = Mathf.Max(0.01f, root.GetComponent<RectTransform>().lossyScale.x);
        return new Vector2(screen.x / s, screen.y / s);
    }

    public static void Ensure()
    {
        if (Instance != null) return;
        var go = new GameObject("PassiveTreeHud");
        // Survives scene loads; only one widget exists while Instance is set.
        DontDestroyOnLoad(go);
        Instance = go.AddComponent<HudWidget>();
    }

    /// <summary>Recoloured HUD sprites, cached per colour and sprite name: saturated pixels take a
    /// blue or yellow hue, keeping their lightness and alpha.</summary>
    private static readonly Dictionary<string, Sprite> paletteSprites = new();
    static Sprite PaletteSprite(string name, bool blue)
    {
        string key = (blue ? "blue:" : "yellow:") + name;
        if (paletteSprites.TryGetValue(key, out var s)) return s;
        var src = UiKit.Hud(name);
        if (src == null) return null;
        var px = src.texture.GetPixels();
        for (int i = 0; i < px.Length; i++)
        {
            Color.RGBToHSV(px[i], out _, out float sat, out float val);
            // Grey pixels (saturation of 0.12 or less) keep their colour, so neutral outlines and
            // highlights stay as they are.
            if (sat <= 0.12f) continue;
            var recoloured = Color.HSVToRGB(blue ? 0.55f : 0.145f, sat * (blue ? 0.8f : 1f), val);
            recoloured.a = px[i].a;
            px[i] = recoloured;
        }
        var tex = new Texture2D(src.texture.width, src.texture.height, TextureFormat.RGBA32, false) { name = "Hud_" + key };
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels(px);
        // Marks the texture no longer readable; the copied source pixels are not needed again.
        tex.Apply(false, true);
        return paletteSprites[key] = Sprite.Create(tex, src.rect, new Vector2(0.5f, 0.5f), src.pixelsPerUnit, 0, SpriteMeshType.FullRect, src.border);
    }

    /// <summary>Drops the built HUD so the next frame builds it again with current settings.</summary>
    public static void Rebuild()
    {
        if (Instance == null) return;
        // Update sees root as null and calls Build on its next visible frame.
        if (Instance.root != null) Destroy(Instance.root);
        Instance.root = null;
    }

    private void Build()
    {
        UiKit.FindFonts();
        // Build can run again after Rebuild, so existing components on this object are reused
        // instead of added twice.
        var canvas = gameObject.GetComponent<Canvas>() ?? gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;
        if (gameObject.GetComponent<CanvasScaler>() == null)
        {
            var s = gameObject.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            s.matchWidthOrHeight = 0.5f;
        }
        if (gameObject.GetComponent<GraphicRaycaster>() == null) gameObject.AddComponent<GraphicRaycaster>();

        root = UiKit.Go("HudRoot", transform);
        UiKit.Stretch(root);   // full-screen, so anchoredPosition = px from left/bottom

        var bg = UiKit.Go("Panel", root.transform);
        panel = UiKit.Rect(bg, Vector2.zero, Vector2.zero, new Vector2(HudWidget.HudSize * 2 + 8, HudSize));
        var c = Plugin.HudCorner.Value;
        // LeftOfMinimap is anchored top-right, like the minimap itself.
        bool top = c == HudCorner.TopRight || c == HudCorner.TopLeft || c == HudCorner.LeftOfMinimap;
        bool right = c == HudCorner.TopRight || c == HudCorner.BottomRight || c == HudCorner.LeftOfMinimap;
        panel.anchorMin = panel.anchorMax = new Vector2(right ? 1f : 0f, top ? 1f : 0f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        if (c == HudCorner.LeftOfMinimap)
        {
            panel.anchoredPosition = MapPos();
        }
        else
        {
            // BottomLeft sits higher so it stays clear of vanilla's bottom DPS stack.
            float bottomInset = c == HudCorner.BottomLeft ? 280f : 50f; // clear vanilla's bottom DPS stack
            panel.anchoredPosition = new Vector2(right ? -86f : 86f,
                top ? -(c == HudCorner.TopRight ? 300f : 50f) : bottomInset) + Plugin.HudOffset.Value;
        }
        panel.localScale = Vector3.one * Mathf.Clamp(Plugin.HudScale.Value, 0.5f, 2f);
        // The clamp uses the scaled size so a 2× panel still fits fully in the canvas.
        panel.anchoredPosition = Inside(panel, panel.anchoredPosition, (HudSize * 2 + 8) * panel.localScale.x, HudSize * panel.localScale.y);
        // The base that DodgeStatus shifts from.
        basePos = panel.anchoredPosition;

        // On right-side corners the main diamond sits on the outer, right side; on left-side
        // corners it sits on the left.
        mainDiamond = BuildDiamond(right ? 36f : -36f, false);
        craftDiamond = BuildDiamond(right ? -36f : 36f, true);
        // Floaters from the previous build were children of the destroyed root, so they are
        // forgotten.
        floaters.Clear();
    }

    private Diamond BuildDiamond(float x, bool craft)
    {
        var d = new Diamond { Craft = craft };
        // Craft layers are recoloured blue; main layers yellow, except the points- sprites, which
        // keep their own colours.
        Image Layer(string name, string sprite) { var g = UiKit.Image(d.Rect, name, craft ? PaletteSprite(sprite, true) : sprite.StartsWith("points-", StringComparison.Ordinal) ? UiKit.Hud(sprite) : PaletteSprite(sprite, false), Color.white); UiKit.Stretch(g.gameObject); g.raycastTarget = false; return g; }
        var go = UiKit.Go(craft ? "CraftDiamond" : "MainDiamond", panel);
        d.Rect = UiKit.Rect(go, new Vector2(0.5f, 0.5f), new Vector2(x, 0f), Vector2.one * HudSize);

        d.glow = UiKit.Image(d.Rect, "Glow", UiKit.SoftGlow, Color.clear);
        // The glow extends 22 units past the diamond on every side.
        UiKit.Stretch(d.glow.gameObject, -22f, -22f, -22f, -22f);
        d.glow.raycastTarget = false;

        // Two diamond circles: the level one, and the progress ring and free-point badge placed at its centre.
        d.levelBg = Layer("LevelBg", "level-background");
        d.levelFrame = Layer("LevelFrame", "level-frame");
        d.xpTrack = Layer("XpTrack", "xp-track");
        d.xpFill = Layer("XpFill", "xp-progress-full");
        d.xpFill.type = Image.Type.Filled;
        d.xpFill.fillMethod = Image.FillMethod.Radial360;
        d.xpFill.fillOrigin = (int)Image.Origin360.Top;
        d.xpFill.fillClockwise = true;
        d.pointsBg = Layer("PointsBg", "points-background");
        d.pointsFrame = Layer("PointsFrame", "points-frame");
        d.pointsIcon = Layer("PointsIcon", "points-icon-layer");
        d.number = UiKit.Text(d.Rect, "Number", "", 27f * HudSize / 80f, new Color(0.878f, 0.902f, 0.851f),
            TextAlignmentOptions.Center, true);
        UiKit.Stretch(d.number.gameObject);
        // One click target: opens the tree, and the craft diamond's toggles to crafting.
        var hit = UiKit.Image(d.Rect, "Hit", UiKit.White, Color.clear);
        // Inset by 8 so the corners of the square around the diamond do not take clicks.
        UiKit.Stretch(hit.gameObject, 8, 8, 8, 8);
        hit.raycastTarget = true;
        var btn = hit.gameObject.AddComponent<Button>();
        btn.transition = Selectable.Transition.None;
        btn.onClick.AddListener(() => TreeWindow.Instance?.ToggleTree(craft));
        return d;
    }

    /// <summary>Docked left of the minimap; falls back to a spot estimated from the minimap's
    /// width when the minimap isn't up yet.</summary>
    private Vector2 MapPos()
    {
        var tl = MinimapTopLeft();
        var ps = root.GetComponent<RectTransform>().rect.size;
        var sized = HudWidget.HudSize * 2 + 8;
        // In LeftOfMinimap the anchor is the canvas's top-right, hence the subtraction of the
        // canvas size; 10 units keep a gap from the minimap.
        var natural = tl.HasValue && ps.x > 1f
            ? new Vector2(tl.Value.x - ps.x - 10f - sized * 0.5f, tl.Value.y - ps.y - 32f + 4f)
            : new Vector2(-(MinimapWidth() + 18f + sized * 0.5f), -50f);
        return natural + Plugin.HudOffset.Value;
    }

    /// <summary>Status icons sit under the minimap panel, so when they'd reach into the
    /// HUD's band the panel steps down beneath them — the same two lanes never overlap.
    /// Compared in screen space on both sides.</summary>
    private void DodgeStatus()
    {
        if (Selnotix.Api.HudPieces.Claimed("level")) return; // a theme covers this art
        if (panel == null || Plugin.HudCorner.Value != HudCorner.LeftOfMinimap) return;
        // Always resets to the docked position first, so shifts never build up between checks.
        basePos = Inside(panel, MapPos(), (HudSize * 2 + 8) * panel.localScale.x, HudSize * panel.localScale.y); // re-derive after a move, or last step's shift becomes the new base
        panel.anchoredPosition = basePos;
        var list = Hud.instance != null ? Hud.instance.m_statusEffects : null;
        if (list == null || list.Count == 0) return;
        var cam = panel.GetComponentInParent<Canvas>()?.worldCamera;
        Rect Screen(RectTransform rt)
        {
            rt.GetWorldCorners(corners);
            var a = RectTransformUtility.WorldToScreenPoint(cam, corners[0]); // BL
            var b = RectTransformUtility.WorldToScreenPoint(cam, corners[2]); // TR
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }
        var mine = Screen(panel);
        float minTop = float.MaxValue;
        foreach (var se in list)
        {
            if (se == null || !se.gameObject.activeInHierarchy) continue;
            var r = Screen(se);
            // Only icons that overlap the panel horizontally and reach above its bottom edge
            // count.
            if (r.xMax <= mine.xMin || r.xMin >= mine.xMax || r.yMax <= mine.yMin) continue;
            minTop = Mathf.Min(minTop, r.yMin);
        }
        // Nothing reaches into the panel's band, so it stays at the base position.
        if (minTop == float.MaxValue || minTop >= mine.yMax) return;
        float s = Mathf.Max(0.01f, root.GetComponent<RectTransform>().lossyScale.y);
        // Moves down by the overlap converted to canvas units, plus a 22-unit gap.
        panel.anchoredPosition = basePos - new Vector2(0, (mine.yMax - minTop) / s + 22f);
    }

    private void Refresh()
    {
        var p = Progress.Current;
        if (p == null) return;
        var cp = p.Craft;

        // Point counts and the reveal check are re-read four times a second, or at once for other progress.
        if (Time.unscaledTime >= nextCount || !ReferenceEquals(countedFor, p))
        {
            nextCount = Time.unscaledTime + 0.25f;
            countedFor = p;
            mainAvail = p.AvailablePoints;
            // With no craft progress the last craft counts are kept, but its diamond is hidden.
            if (cp != null)
            {
                craftAvail = cp.Available;
                craftReveal = cp.HasRevealableArea;
            }
        }

        RefreshDiamond(mainDiamond, p.Level, mainAvail, p.Xp, p.XpToNext);
        craftDiamond.Rect.gameObject.SetActive(cp != null);
        if (cp != null)
            RefreshDiamond(craftDiamond, cp.Level, craftAvail, cp.Xp, cp.XpToNext, craftReveal);
    }

    /// <summary>Diamond circle: the free-point badge while points are unspent, the XP-progress
    /// ring with the level otherwise — one centred badge, never both.</summary>
    private void RefreshDiamond(Diamond d, int level, int available, float xp, float toNext, bool revealable = false)
    {
        int avail = Mathf.Max(0, available);
        bool showPoint = avail > 0;
        // Text and font size are set only when the count or level changes, avoiding a TextMeshPro
        // rebuild every refresh.
        bool changed = avail != d.lastFree || level != d.lastLevel;
        d.lastFree = avail;
        d.lastLevel = level;
        d.levelBg.enabled = d.levelFrame.enabled = d.xpTrack.enabled = !showPoint;
        d.pointsBg.enabled = d.pointsFrame.enabled = d.pointsIcon.enabled = showPoint;
        if (showPoint)
        {
            d.xpFill.enabled = false;
            if (changed)
            {
                d.number.text = avail.ToString();
                // Three-digit counts use a smaller font so they fit the badge.
                d.number.fontSize = (avail >= 100 ? 20f : 25f) * HudSize / 80f;
            }
            // Unspent points keep the badge pulsing.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.5f);
            d.glow.color = d.Craft ? new Color(0.35f, 0.75f, 1f, 0.25f + 0.45f * pulse) : new Color(1f, 0.82f, 0.40f, 0.25f + 0.45f * pulse);
            d.Rect.localScale = Vector3.one * (1f + 0.06f * pulse);
            d.number.color = d.Craft ? new Color(0.65f, 0.88f, 1f, 0.85f + 0.15f * pulse) : new Color(1f, 0.886f, 0.627f, 0.85f + 0.15f * pulse);
            d.pointsFrame.color = new Color(1f, 1f, 1f, 0.85f + 0.15f * pulse);
            d.number.rectTransform.anchoredPosition = new Vector2(0f, -3.84f);
        }
        else
        {
            // A non-positive toNext shows a full ring and avoids a divide by zero.
            float frac = toNext > 0 ? Mathf.Clamp01(xp / toNext) : 1f;
            if (changed || Mathf.Abs(frac - d.lastFrac) > 0.0005f)
            {
                // The fill is hidden under 0.1% so an almost empty ring leaves no sliver.
                d.xpFill.enabled = frac > 0.001f;
                d.xpFill.fillAmount = frac;
                d.lastFrac = frac;
            }
            if (changed)
            {
                d.Rect.localScale = Vector3.one;
                d.number.text = level.ToString();
                d.number.fontSize = (level >= 100 ? 21f : 27f) * HudSize / 80f;
                d.number.color = d.Craft ? new Color(0.7f, 0.86f, 0.94f) : new Color(1f, 0.91f, 0.49f);
                d.number.rectTransform.anchoredPosition = Vector2.zero;
            }
            // A skill whose tree has a revealable area demands attention, not only one with spare points.
            float bump = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.5f);
            d.glow.color = revealable ? new Color(0.35f, 0.75f, 1f, 0.25f + 0.45f * bump) : Color.clear;
            // Without the reveal pulse the scale resets to 1, undoing a pulse left from a badge
            // shown earlier.
            d.Rect.localScale = revealable ? Vector3.one * (1f + 0.06f * bump) : Vector3.one;
        }
    }

    private void Update()
    {
        // Hidden without a local player or HUD, while the HUD is hidden, or with the large map open;
        // pending gains are dropped meanwhile.
        if (!Plugin.HudEnabled.Value || Player.m_localPlayer == null || Hud.instance == null
            || UiKit.HudHidden() || Minimap.IsOpen())
        {
            // The root is hidden instead of destroyed, so it is not rebuilt when the HUD comes
            // back.
            if (root != null) root.SetActive(false);
            xpPending[0] = xpPending[1] = 0;
            xpSince[0] = xpSince[1] = -1f;
            return;
        }
        if (root == null) Build();
        root.SetActive(true);
        TickFloaters();
        if (Time.unscaledTime >= nextDodge)
        {
            nextDodge = Time.unscaledTime + 0.25f; // status-icon overlap is re-checked four times a second
            DodgeStatus();
        }
        // Floaters and dodge checks run every frame or on their own timer; only Refresh is
        // throttled.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 0.03f; // ~33 Hz
        Refresh();
    }
}
