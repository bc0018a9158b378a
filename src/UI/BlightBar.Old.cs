/*
 * Draws a crimson progress bar at the top centre of the screen for a blight objective. Callers
 * push the title, the count so far, the total and a done flag through Feed, and the first call
 * creates a persistent host object with this component. Update builds the UI on its first frame.
 * It fades the bar in while Feed has been called within the last half second and fades it out
 * otherwise, so callers must keep feeding every frame or so to hold it on screen. The fill eases
 * toward the target and is copied to four stacked shader layers.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

public sealed class BlightBar : MonoBehaviour
{
    /// <summary>
    /// The single instance, created lazily by Feed and kept across scene loads.
    /// </summary>
    private static BlightBar one;

    private const float Wide = 520f;
    private const float High = 82f;
    private const float TrackWide = 478f;
    private const float TrackHigh = 22f;

    private static readonly Color Text = new Color32(255, 214, 206, 255);
    private static readonly Color DoneText = new Color32(255, 236, 228, 255);

    private RectTransform panel;
    private RectTransform track;
    private CanvasGroup group;
    private TextMeshProUGUI title, shade;
    private RuneShieldGlass glass;
    private RuneShieldRunes runes;
    private RuneShieldEmbers embers;
    private MonolithProgressFrame frame;

    /// <summary>
    /// The eased opacity (0..1) and the eased fill fraction. Both persist while hidden, so a bar
    /// that reappears animates from its last fill.
    /// </summary>
    private float shown;
    private float drawn;

    /// <summary>
    /// The latest values from Feed, stored statically so Feed works before the instance has built
    /// its UI.
    /// </summary>
    private static string feedTitle;
    private static int feedDown, feedTotal;
    private static bool feedDone;
    private static float feedAt;

    public static void Feed(string title, int down, int total, bool done)
    {
        if (one == null)
        {
            GameObject host = new GameObject("PT_BlightBar");
            DontDestroyOnLoad(host);
            one = host.AddComponent<BlightBar>();
        }
        feedTitle = title;
        feedDown = down;
        // The total is at least 1 so the fill division in Update never divides by zero.
        feedTotal = Mathf.Max(1, total);
        feedDone = done;
        feedAt = Time.unscaledTime;
    }

    /// <summary>
    /// True for 0.5 s of unscaled time after the last Feed call.
    /// </summary>
    private static bool Fed { get { return Time.unscaledTime - feedAt < 0.50f; } }

    private void Build()
    {
        UiKit.FindFonts();
        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 45;

        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        GameObject borderlessRoot = UiKit.Go("Root", transform);
        UiKit.Stretch(borderlessRoot, 0, 0, 0, 0);

        GameObject reach = UiKit.Go("BlightProgress", borderlessRoot.transform);
        panel = UiKit.Rect(reach, new Vector2(0.5f, 1f), new Vector2(0, -30f), new Vector2(Wide, High), new Vector2(0.5f, 1f));
        group = panel.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;

        // The shadow text is created first so it renders beneath the title, offset 1 right and 1
        // down from it.
        shade = UiKit.Text(panel, "TitleShadow", "", 23, new Color(0.09f, 0f, 0f, 0.80f), TextAlignmentOptions.Center, true);
        UiKit.Rect(shade.gameObject, new Vector2(0.5f, 1f), new Vector2(1f, -3f), new Vector2(Wide, 31f), new Vector2(0.5f, 1f));
        title = UiKit.Text(panel, "Title", "", 23, Text, TextAlignmentOptions.Center, true);
        UiKit.Rect(title.gameObject, new Vector2(0.5f, 1f), new Vector2(0, -2f), new Vector2(Wide, 31f), new Vector2(0.5f, 1f));

        GameObject bar = UiKit.Go("Bar", panel);
        track = UiKit.Rect(bar, new Vector2(0.5f, 1f), new Vector2(0, -43f), new Vector2(TrackWide, TrackHigh), new Vector2(0.5f, 1f));

        var halo = UiKit.Image(track, "Halo", UiKit.SoftGlow, new Color(1f, 0.18f, 0.16f, 0.16f), Image.Type.Simple);
        UiKit.Stretch(halo.gameObject, -26f, -26f, -15f, -15f);
        halo.raycastTarget = false;

        // Sibling order sets draw order, so the glass is at the bottom and the rune rails are on
        // top.
        glass = Layer<RuneShieldGlass>(track, "ShieldGlass");
        glass.Crimson = true;
        runes = Layer<RuneShieldRunes>(track, "DriftingRunes");
        runes.Crimson = true;
        embers = Layer<RuneShieldEmbers>(track, "EmberEdge");
        embers.Crimson = true;
        frame = Layer<MonolithProgressFrame>(track, "RuneRails");
        frame.Crimson = true;

        // Starts invisible with the track inactive until the first fade-in.
        SetAlpha(0f);
        track.gameObject.SetActive(false);
    }

    /// <summary>
    /// Adds a child Graphic of type T that stretches over the whole parent and ignores raycasts.
    /// </summary>
    private static T Layer<T>(Transform parent, string name) where T : Graphic
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        T g = go.GetComponent<T>();
        g.raycastTarget = false;
        return g;
    }

    private void Update()
    {
        if (panel == null) Build();

        float target = Fed ? 1f : 0f;
        if (UiKit.HudHidden()) target = 0f;
        // Frame-rate independent easing: at 60 fps, 1 − e^(−8/60) ≈ 0.125 of the remaining gap is
        // closed each frame.
        shown = Mathf.Lerp(shown, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 8f));
        bool any = shown >= 0.002f || target > 0f;
        if (track.gameObject.activeSelf != any) track.gameObject.SetActive(any);
        // Once fully faded out, the track is deactivated and the progress update is skipped.
        if (!any) { SetAlpha(0f); return; }
        SetAlpha(shown);

        // For example, 3 of 8 down gives 0.375, and a done flag forces a full bar.
        float want = feedDone ? 1f : Mathf.Clamp01(feedDown / (float)feedTotal);
        float prev = drawn;
        drawn = Mathf.Lerp(drawn, want, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f));

        // A fill rise of more than 0.002 in one frame adds 0.035 to the glass flash, capped at 1.
        if (drawn > prev + 0.0020f) glass.Flash = Mathf.Min(1f, glass.Flash + 0.035f);

        float charge = feedDone ? 1f : 0.36f;
        glass.Fill = drawn; glass.Charge = charge;
        runes.Fill = drawn; runes.Charge = charge;
        embers.Fill = drawn; embers.Charge = charge;
        frame.Fill = drawn;
        // One rail segment per required kill, capped at 16.
        frame.Segments = Mathf.Clamp(feedTotal, 1, 16);
        frame.Won = feedDone;

        title.text = shade.text = feedTitle ?? "";
        title.color = feedDone ? DoneText : Text;
    }

    private void SetAlpha(float a)
    {
        group.alpha = a;
        // Moves down 92 units while the guard bar is showing, and slides up to 14 units as it
        // fades in: alpha 0 sits at −44 and alpha 1 at −30 without the guard bar.
        float gap = MonolithGuardBar.Showing ? 92f : 0f;
        panel.anchoredPosition = new Vector2(0f, -30f - gap - (1f - a) * 14f);
    }
}
