/*
 * Shows a top-centre progress bar for a guarded trial: a title line over a layered rune track
 * whose fill shows guards felled, a return countdown, or a victory. A single instance that
 * persists across scenes is created on demand. Callers push state through static methods such as
 * Feed, Countdown, Won and Hide, and Update reads that state each frame, fading the panel and
 * easing the fill. Feed and Countdown data expire half a second after their last call, so callers
 * must keep sending them for the bar to stay up.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree.UI;

public sealed class MonolithGuardBar : MonoBehaviour
{
    private static MonolithGuardBar one;

    private static readonly Color Text = new Color32(220, 241, 247, 255);

    private static readonly Color WonText = new Color32(232, 255, 244, 255);

    private const float Wide = 520f;

    private const float High = 82f;

    private const float TrackWide = 478f, TrackHigh = 22f;

    private RectTransform panel, track;

    private CanvasGroup group;

    private TextMeshProUGUI title;

    private RuneShieldGlass glass;

    private RuneShieldRunes runes;

    private RuneShieldEmbers embers;

    private MonolithProgressFrame frame;

    /// <summary>
    /// shown is the current fade and want its target; hold is the unscaled time until which a
    /// victory stays up; part is the target fill and drawn the eased fill actually drawn.
    /// </summary>
    private float shown, want, hold, part, drawn;

    private int felled, total;

    private bool won;

    /// <summary>
    /// The last values passed to Feed, read by Update while Fed holds.
    /// </summary>
    private static string feedTitle;

    private static int feedDown, feedTotal, feedWave, feedWaves;

    private static float feedAt;

    private static float outLeft;

    public static void Ensure()
    {
        if (one != null) return;
        var go = new GameObject("PT_MonolithGuardBar");
        // Kept across scene loads so the single instance survives level changes.
        DontDestroyOnLoad(go);
        one = go.AddComponent<MonolithGuardBar>();
    }

    public static void Wake()
    {
        Ensure();
        one.won = false;
        one.want = 1f;
        one.hold = 0f;
    }

    private static float outAt = -10f;

    private static string wonText = "";

    /// <summary>
    /// Total is clamped to at least 1 so the fill fraction never divides by zero. Fresh data also
    /// cancels a victory being shown.
    /// </summary>
    public static void Feed(string title, int down, int total, int wave = 0, int waves = 0)
    {
        Ensure();
        feedTitle = title;
        feedDown = down;
        feedTotal = Mathf.Max(1, total);
        feedWave = wave;
        feedWaves = waves;
        feedAt = Time.unscaledTime;
        if (one != null && one.won)
        {
            one.won = false;
            one.hold = 0f;
        }
    }

    private static bool Fed => Time.unscaledTime - feedAt < .5f;

    public static void Countdown(float left)
    {
        Ensure();
        outLeft = Mathf.Max(0f, left);
        // This also refreshes feedAt, so a countdown keeps the Fed branch of Update running.
        outAt = feedAt = Time.unscaledTime;
        if (one != null && one.won) { one.won = false; one.hold = 0f; }
    }
    private static bool Out => Time.unscaledTime - outAt < .5f;

    public static bool Showing => one != null && one.shown > .05f;

    public static void Hide()
    {
        if (one != null)
        {
            one.want = 0f;
            one.hold = 0f;
        }
    }

    public static void Won(string title)
    {
        wonText = title;
        Won();
    }

    /// <summary>
    /// This does nothing before an instance exists, and the parameterless form reuses the last
    /// wonText. The victory stays at full visibility for 2.5 s, then fades.
    /// </summary>
    public static void Won()
    {
        if (one == null) return;
        one.won = true;
        one.part = 1f;
        one.hold = Time.unscaledTime + 2.5f;
        if (one.glass != null) one.glass.Flash = 1f;
    }

    private void Build()
    {
        UiKit.FindFonts();
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 45 draws this canvas above overlay canvases with lower orders.
        canvas.sortingOrder = 45;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = .5f;
        var root = UiKit.Go("Root", transform);
        UiKit.Stretch(root);
        var go = UiKit.Go("RuneProgress", root.transform);
        panel = UiKit.Rect(go, new Vector2(.5f, 1f), new Vector2(0f, -30f), new Vector2(Wide, High), new Vector2(.5f, 1f));
        group = panel.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;
        // A dark copy offset 1 px right and 3 px down sits behind the title as a shadow. Update
        // finds it by the name TitleShadow and copies the text into it.
        UiKit.Rect(UiKit.Text(panel, "TitleShadow", "", 23f, new Color(0, .06f, .09f, .78f), TextAlignmentOptions.Center, true).gameObject,
            new Vector2(.5f, 1f), new Vector2(1f, -3f), new Vector2(Wide, 31f), new Vector2(.5f, 1f));
        title = UiKit.Text(panel, "Title", "", 23f, Text, TextAlignmentOptions.Center, true);
        UiKit.Rect(title.gameObject, new Vector2(.5f, 1f), new Vector2(0f, -2f), new Vector2(Wide, 31f), new Vector2(.5f, 1f));
        var bar = UiKit.Go("Bar", panel);
        track = UiKit.Rect(bar, new Vector2(.5f, 1f), new Vector2(0f, -43f), new Vector2(TrackWide, TrackHigh), new Vector2(.5f, 1f));
        var halo = UiKit.Image(track, "Halo", UiKit.SoftGlow, new Color(.2f, .73f, 1f, .16f));
        UiKit.Stretch(halo.gameObject, -26f, -26f, -15f, -15f);
        halo.raycastTarget = false;
        glass = Layer<RuneShieldGlass>(track, "ShieldGlass");
        runes = Layer<RuneShieldRunes>(track, "DriftingRunes");
        embers = Layer<RuneShieldEmbers>(track, "EmberEdge");
        frame = Layer<MonolithProgressFrame>(track, "RuneRails");
        panel.localScale = Vector3.one;
        SetAlpha(0f);
        track.gameObject.SetActive(false);
    }

    /// <summary>
    /// Layer creates a non-raycasting graphic of type T that fills its parent, used for the stacked
    /// track effects.
    /// </summary>
    private static T Layer<T>(Transform parent, string name) where T : Graphic
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var graphic = go.GetComponent<T>();
        graphic.raycastTarget = false;
        return graphic;
    }

    private void Update()
    {
        if (panel == null) Build();
        if (Fed && !won)
        {
            won = false;
            total = Mathf.Max(1, feedTotal);
            felled = feedDown;
            part = Mathf.Clamp01(felled / (float)total);
            want = 1f;
            // During a countdown the bar shows time left out of 5 s instead of progress: 2.5 s
            // left fills half.
            if (Out) part = Mathf.Clamp01(outLeft / 5f);
        }
        else if (won && Time.unscaledTime < hold) want = 1f;
        else if (!won || Time.unscaledTime >= hold) want = 0f;
        if (UiKit.HudHidden()) want = 0f;
        // Frame-rate independent smoothing: at 60 fps k ≈ 0.125, so each frame closes about an
        // eighth of the remaining gap.
        float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 8f);
        shown = Mathf.Lerp(shown, want, k);
        // The track stays active while fading out until the fade drops below 0.002.
        bool vis = shown >= .002f || want > 0f;
        if (track.gameObject.activeSelf != vis) track.gameObject.SetActive(vis);
        if (!vis)
        {
            SetAlpha(0f);
            return;
        }
        SetAlpha(shown);
        float before = drawn;
        drawn = Mathf.Lerp(drawn, Mathf.Clamp01(part), 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f));
        // A rising fill brightens the glass flash by 0.035 per frame, up to 1.
        if (drawn > before + .002f) glass.Flash = Mathf.Min(1f, glass.Flash + .035f);
        float charge = won ? 1f : .36f;
        glass.Fill = drawn;
        glass.Charge = charge;
        runes.Fill = drawn;
        runes.Charge = charge;
        embers.Fill = drawn;
        embers.Charge = charge;
        frame.Fill = drawn;
        frame.Segments = Mathf.Max(1, total);
        frame.Won = won;
        string shownTitle = string.IsNullOrEmpty(feedTitle) ? L.Id("ui.monolith-guard-bar.monolith-guards", "Monolith guards") : feedTitle;
        string wave = feedWaves > 1 ? "   ·   " + string.Format(L.Id("ui.monolith-guard-bar.wave-0-of-1", "wave {0} of {1}"), feedWave, feedWaves) : "";
        // Victory text takes precedence over the countdown, which takes precedence over the count.
        // The count reads, for example, "Monolith guards  3 / 8   ·   wave 2 of 3"; the wave part
        // appears only when more than one wave is fed.
        string text = won ? wonText
            : Out ? string.Format(L.Id("ui.monolith-guard-bar.left-dome", "Someone left the dome - {0} s to return, or the trial is lost"), Mathf.CeilToInt(outLeft))
            : shownTitle + "  " + felled + " / " + total + wave;
        text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        title.text = text;
        title.color = won ? WonText : Text;
        var shadow = panel.Find("TitleShadow")?.GetComponent<TextMeshProUGUI>();
        if (shadow != null) shadow.text = text;
    }

    private void SetAlpha(float a)
    {
        // When HudPieces reports the "monolith" piece as claimed, neither alpha nor position is
        // changed.
        if (Selnotix.Api.HudPieces.Claimed("monolith")) return;
        group.alpha = a;
        // At alpha 0 the panel sits 14 px below its resting y of -30, so fading in slides it up
        // into place.
        panel.anchoredPosition = new Vector2(0f, -30f - (1f - a) * 14f);
    }
}
