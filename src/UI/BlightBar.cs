/*
 * Draws a screen-top bar for an encounter's progress, fed from outside through the static Feed.
 * Feed lazily creates the single persistent object and stores the latest title, counts and won
 * flag with a timestamp. Each frame, Update builds the UI on its first run. It fades the panel in
 * while a feed is less than half a second old, eases the drawn fill toward down/total and pushes
 * that fill to the four shield layers. Callers must keep calling Feed every frame; once they stop,
 * the bar fades out by itself.
 */
using PassiveTree.Encounters.Halls;
using PassiveTree.Gear;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// The Blight's progress bar: a title and a rune-shield track filled by the share of
    /// "down/total", drawn in crimson, fully lit once the encounter is won.
    /// </summary>
    public sealed class BlightBar : MonoBehaviour
    {
        /// <summary>
        /// The single instance, created by the first Feed and kept across scene loads.
        /// </summary>
        private static BlightBar one;

        private static readonly Color Text     = new Color32(255, 214, 206, 255);
        private static readonly Color DoneText = new Color32(255, 236, 228, 255);

        // Panel and track sizes.
        private const float Wide = 520f, High = 82f;
        private const float TrackWide = 478f, TrackHigh = 22f;

        private RectTransform panel, track;
        private CanvasGroup   group;
        private TextMeshProUGUI title, shade;
        private RuneShieldGlass   glass;
        private RuneShieldRunes   runes;
        private RuneShieldEmbers  embers;
        private MonolithProgressFrame frame;

        /// <summary>
        /// shown is the eased visibility from 0 to 1, and drawn is the eased fill from 0 to 1; both
        /// start at 0.
        /// </summary>
        private float shown, drawn;

        // The last fed state.
        private static string feedTitle;
        private static int feedDown, feedTotal;
        private static bool feedDone;
        /// <summary>
        /// Unscaled time, so the half-second freshness window also holds while game time is paused
        /// or slowed.
        /// </summary>
        private static float feedAt;

        public static void Feed(string title, int down, int total, bool done)
        {
            if (one == null)
            {
                GameObject g = new GameObject("PT_BlightBar");
                Object.DontDestroyOnLoad(g);
                one = g.AddComponent<BlightBar>();
            }
            feedTitle = title; feedDown = down;
            // total is floored at 1 so that Update's division never divides by zero; a total of 0
            // shows down/1.
            feedTotal = Mathf.Max(1, total); feedDone = done; feedAt = Time.unscaledTime;
        }

        /// <summary>Fed within the last half second.</summary>
        private static bool Fed { get { return Time.unscaledTime - feedAt < 0.5f; } }

        /// <summary>
        /// Runs from the first Update, not from Feed, so every field below exists before Update
        /// uses them.
        /// </summary>
        private void Build()
        {
            UiKit.FindFonts();

            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 45;
            CanvasScaler cs = gameObject.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 scales by a mix of width and height against the 1920×1080 reference.
            cs.matchWidthOrHeight = 0.5f;

            GameObject root = UiKit.Go("Root", transform);
            UiKit.Stretch(root, 0f, 0f, 0f, 0f);

            GameObject canvasObj = UiKit.Go("BlightProgress", root.transform);
            panel = UiKit.Rect(canvasObj, new Vector2(0.5f, 1f), new Vector2(0f, -30f),
                               new Vector2(Wide, High), new Vector2(0.5f, 1f));
            group = panel.gameObject.AddComponent<CanvasGroup>();
            // The bar never catches clicks or focus, so it cannot block the game view under it.
            group.blocksRaycasts = false;
            group.interactable   = false;

            // one thrown shadow behind the title
            shade = UiKit.Text(panel, "TitleShadow", "", 23f, new Color(0.09f, 0f, 0f, 0.8f),
                               TextAlignmentOptions.Center, true);
            // Built before the title, so it draws behind it, offset 1 right and 1 lower than the
            // title's (0, -2).
            UiKit.Rect(shade.gameObject, new Vector2(0.5f, 1f), new Vector2(1f, -3f),
                       new Vector2(Wide, 31f), new Vector2(0.5f, 1f));
            title = UiKit.Text(panel, "Title", "", 23f, Text, TextAlignmentOptions.Center, true);
            UiKit.Rect(title.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -2f),
                       new Vector2(Wide, 31f), new Vector2(0.5f, 1f));

            GameObject bar = UiKit.Go("Bar", panel);
            track = UiKit.Rect(bar, new Vector2(0.5f, 1f), new Vector2(0f, -43f),
                               new Vector2(TrackWide, TrackHigh), new Vector2(0.5f, 1f));
            Image halo = UiKit.Image(track, "Halo", UiKit.SoftGlow,
                                     new Color(1f, 0.18f, 0.16f, 0.16f), Image.Type.Simple);
            UiKit.Stretch(halo.gameObject, -26f, -26f, -15f, -15f);
            halo.raycastTarget = false;

            // The shield layers, all in crimson.
            glass  = Layer<RuneShieldGlass>(track, "ShieldGlass");   glass.Crimson  = true;
            runes  = Layer<RuneShieldRunes>(track, "DriftingRunes"); runes.Crimson  = true;
            embers = Layer<RuneShieldEmbers>(track, "EmberEdge");    embers.Crimson = true;
            frame  = Layer<MonolithProgressFrame>(track, "RuneRails"); frame.Crimson = true;

            // Starts fully transparent with the track off, so nothing shows before the first feed.
            SetAlpha(0f);
            track.gameObject.SetActive(false);
        }

        /// <summary>A stretched graphic child of the track — each layer paints itself there.</summary>
        private static T Layer<T>(Transform parent, string name) where T : Graphic
        {
            // Each layer is anchored 0..1 with zero offsets, so it covers the track exactly and
            // resizes with it.
            GameObject o = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
            RectTransform rt = (RectTransform)o.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            T g = o.GetComponent<T>();
            g.raycastTarget = false;
            return g;
        }

        private void Update()
        {
            if (panel == null) Build();

            float target = Fed ? 1f : 0f;
            if (UiKit.HudHidden()) target = 0f;
            // A frame-rate independent ease: at 60 fps, 1 - exp(-8/60) ≈ 0.125, so each frame
            // closes about 12.5% of the gap.
            shown = Mathf.Lerp(shown, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 8f));

            // Stays visible while fading out, until shown falls below 0.002.
            bool visible = shown >= 0.002f || target > 0f;
            if (track.gameObject.activeSelf != visible) track.gameObject.SetActive(visible);
            if (!visible) { SetAlpha(0f); return; }
            SetAlpha(shown);

            // Example: 3 down of 8 gives 0.375; a won encounter always fills completely.
            float fill = feedDone ? 1f : Mathf.Clamp01(feedDown / (float)feedTotal);
            float before = drawn;
            drawn = Mathf.Lerp(drawn, fill, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f));
            // A rising fill flashes the glass.
            if (drawn > before + 0.002f)
                glass.Flash = Mathf.Min(1f, glass.Flash + 0.035f);
            // The layers run at 0.36 charge while in progress and at full charge once won.
            float hot = feedDone ? 1f : 0.36f;
            glass.Fill = drawn;   glass.Charge = hot;
            runes.Fill = drawn;   runes.Charge = hot;
            embers.Fill = drawn;  embers.Charge = hot;
            frame.Fill  = drawn;
            // Frame segments follow the total but are capped at 16, so a total of 30 draws 16
            // segments.
            frame.Segments = Mathf.Clamp(feedTotal, 1, 16);
            frame.Won      = feedDone;

            // A null title shows as empty text on both the title and its shadow.
            title.text = shade.text = feedTitle ?? "";
            title.color = feedDone ? DoneText : Text;
        }

        /// <summary>The bar's alpha and its place: slid down below the guard bar while that
        /// one shows, so the two never overlap.</summary>
        private void SetAlpha(float a)
        {
            group.alpha = a;
            float slide = MonolithGuardBar.Showing ? 92f : 0f;
            // At a = 0 the panel sits 14 units lower and rises into place as it fades in. Example:
            // guard bar showing and a = 0.5 gives y = -30 - 92 - 7 = -129.
            panel.anchoredPosition = new Vector2(0f, -30f - slide - (1f - a) * 14f);
        }
    }
}
