/*
 * Draws a top-centre progress bar for the mirror encounter from values pushed in by Feed. On first
 * use, Feed creates one persistent MirrorBar object, and on each call it stores the title, counts,
 * mark count and done flag in static fields with an unscaled timestamp. The object builds its
 * canvas on its first Update. Each frame after that, it eases a shown level toward 1 while feeds
 * are fresh and toward 0 otherwise or when the HUD is hidden, and eases the drawn fill toward
 * down/total. Fill, charge and mark count go to four shield layers on one track, and SetAlpha
 * fades and slides the panel, moving it lower while MonolithGuardBar is showing.
 */
using System;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// The mirror's progress bar: a title with a dark shadow copy, and the
    /// rune shield layers drawn over a soft halo.
    ///
    /// Fed rather than asked: the bar is told the title, how many are down out
    /// of how many, the number of marks and whether it is done, and it hides
    /// itself when no feed has come in for half a second.
    /// </summary>
    public sealed class MirrorBar : MonoBehaviour
    {
        /// <summary>
        /// Single instance, created lazily by Feed and kept across scene loads.
        /// </summary>
        private static MirrorBar one;

        private const float Wide = 520f;
        private const float High = 82f;
        private const float TrackWide = 478f;
        private const float TrackHigh = 22f;

        private RectTransform panel;
        private RectTransform track;
        private CanvasGroup group;
        private TextMeshProUGUI title;
        private TextMeshProUGUI shade;
        private RuneShieldGlass glass;
        private RuneShieldRunes runes;
        private RuneShieldEmbers embers;
        private MonolithProgressFrame frame;
        /// <summary>
        /// shown eases the panel's visibility from 0 to 1; drawn eases the fill fraction.
        /// </summary>
        private float shown;
        private float drawn;
        private static readonly Color Text = new Color32(214, 224, 236, 255);
        private static readonly Color DoneText = new Color32(244, 249, 255, 255);

        /// <summary>
        /// Starts well in the past, so Fed is false until the first Feed.
        /// </summary>
        private static float feedAt = -10f;
        private static string feedTitle;
        private static int feedDown;
        private static int feedTotal;
        private static int feedMarks;
        private static bool feedDone;

        public static void Feed(string title, int down, int total, int marks, bool done)
        {
            if (Env.Headless)
            {
                return;
            }
            if (one == null)
            {
                GameObject go = new GameObject("PT_MirrorBar");
                UnityEngine.Object.DontDestroyOnLoad(go);
                one = go.AddComponent<MirrorBar>();
            }
            feedTitle = title;
            feedDown = down;
            // Clamped to at least 1, so the down/total division never divides by zero.
            feedTotal = Mathf.Max(1, total);
            feedMarks = marks;
            feedDone = done;
            // Unscaled time, so a paused or slowed game does not make a fresh feed look stale.
            feedAt = Time.unscaledTime;
        }

        /// <summary>
        /// True for half a second after the last Feed; the caller must keep feeding to keep the bar
        /// up.
        /// </summary>
        private static bool Fed { get { return Time.unscaledTime - feedAt < 0.5f; } }

        public static bool Showing { get { return one != null && one.shown > 0.05f; } }

        /// <summary>
        /// Example: 3 down of 12 gives 0.25; done gives 1 whatever the counts. Unlike the fill in
        /// Update, this is not clamped.
        /// </summary>
        public static float Part { get { return feedDone ? 1f : feedDown / (float)feedTotal; } }

        public static string Title { get { return feedTitle ?? ""; } }

        /// <summary>
        /// True only while feeds are still arriving, so a stale done flag reads false.
        /// </summary>
        public static bool Done { get { return feedDone && Fed; } }

        private void Build()
        {
            UiKit.FindFonts();
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Scaled from a 1920x1080 reference, weighing width and height equally.
            canvas.sortingOrder = 45;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject root = UiKit.Go("Root", transform);
            UiKit.Stretch(root, 0f, 0f, 0f, 0f);
            GameObject block = UiKit.Go("MirrorProgress", root.transform);
            panel = UiKit.Rect(block, new Vector2(0.5f, 1f), new Vector2(0f, -30f),
                               new Vector2(Wide, High), new Vector2(0.5f, 1f));
            group = panel.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            // The title: a dark offset copy for read-ability, then the
            // letterform itself.
            shade = UiKit.Text(panel, "TitleShadow", "", 23f,
                               new Color(0.03f, 0.04f, 0.06f, 0.8f), TextAlignmentOptions.Center, title: true);
            // The shadow sits one unit right of and one unit lower than the title, which is set at
            // -2.
            UiKit.Rect(shade.gameObject, new Vector2(0.5f, 1f), new Vector2(1f, -3f),
                       new Vector2(Wide, 31f), new Vector2(0.5f, 1f));
            title = UiKit.Text(panel, "Title", "", 23f, Text, TextAlignmentOptions.Center, title: true);
            UiKit.Rect(title.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -2f),
                       new Vector2(Wide, 31f), new Vector2(0.5f, 1f));

            // The bar: the halo first and the shield layers in their fixed order.
            GameObject bar = UiKit.Go("Bar", panel);
            track = UiKit.Rect(bar, new Vector2(0.5f, 1f), new Vector2(0f, -43f),
                               new Vector2(TrackWide, TrackHigh), new Vector2(0.5f, 1f));
            Image halo = UiKit.Image(track, "Halo", UiKit.SoftGlow,
                                     new Color(0.72f, 0.8f, 0.92f, 0.14f), Image.Type.Simple);
            UiKit.Stretch(halo.gameObject, -26f, -26f, -15f, -15f);
            halo.raycastTarget = false;

            // Layers are created in this order under the track, so each later one draws above the
            // one before.
            glass = Layer<RuneShieldGlass>(track, "ShieldGlass");
            glass.Mirror = true;
            runes = Layer<RuneShieldRunes>(track, "DriftingRunes");
            runes.Mirror = true;
            embers = Layer<RuneShieldEmbers>(track, "EmberEdge");
            embers.Mirror = true;
            frame = Layer<MonolithProgressFrame>(track, "RuneRails");
            frame.Mirror = true;

            // Starts invisible with the track off until Update sees a feed.
            SetAlpha(0f);
            track.gameObject.SetActive(false);
        }

        private static T Layer<T>(Transform parent, string name) where T : Graphic
        {
            // Each layer stretches to fill its parent and ignores raycasts.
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
            if (panel == null)
            {
                // Feed only adds the component, so the canvas is built here on the first frame.
                Build();
            }

            float aimShown = Fed ? 1f : 0f;
            if (UiKit.HudHidden())
            {
                aimShown = 0f;
            }
            // Frame-rate independent easing: at 60 fps each step closes about 12.5% of the
            // remaining gap.
            shown = Mathf.Lerp(shown, aimShown, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 8f));
            // The track stays active while fading out, until shown drops below 0.002.
            bool wanted = shown >= 0.002f || aimShown > 0f;
            if (track.gameObject.activeSelf != wanted)
            {
                track.gameObject.SetActive(wanted);
            }
            if (!wanted)
            {
                SetAlpha(0f);
                return;
            }
            SetAlpha(shown);

            float target = feedDone ? 1f : Mathf.Clamp01(feedDown / (float)feedTotal);
            float before = drawn;
            // Same easing at rate 6, closing roughly 9.5% of the gap per frame at 60 fps.
            drawn = Mathf.Lerp(drawn, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f));
            // While the fill climbs by more than 0.002 in a frame, the glass flash builds by
            // 0.035, up to 1.
            if (drawn > before + 0.002f)
            {
                glass.Flash = Mathf.Min(1f, glass.Flash + 0.035f);
            }
            // The layers get charge 0.36 during the encounter and 1 once it is done.
            float charge = feedDone ? 1f : 0.36f;
            glass.Fill = drawn;
            glass.Charge = charge;
            runes.Fill = drawn;
            runes.Charge = charge;
            embers.Fill = drawn;
            embers.Charge = charge;
            frame.Fill = drawn;
            // The mark count is clamped to between 1 and 16 segments.
            frame.Segments = Mathf.Clamp(feedMarks, 1, 16);
            frame.Won = feedDone;

            // The title goes through Localization when it exists; otherwise it is shown as given.
            string caption = Localization.instance == null ? feedTitle ?? "" : Localization.instance.Localize(feedTitle ?? "");
            title.text = shade.text = caption;
            title.color = feedDone ? DoneText : Text;
        }

        private void SetAlpha(float a)
        {
            group.alpha = a;
            float stack = MonolithGuardBar.Showing ? 92f : 0f;
            // Example without the guard bar: at alpha 0 the panel sits at -44, and at 1 it rises
            // to -30; with the guard bar showing, both are 92 lower.
            panel.anchoredPosition = new Vector2(0f, -30f - stack - (1f - a) * 14f);
        }
    }
}
