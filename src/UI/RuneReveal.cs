using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // A short message in the middle of the screen. The runes of the line appear
    // first, then its letters come up one by one out of them. It holds a while and
    // fades out. A crimson variant colours it red. A line the font cannot lay out
    // is shown whole, and with no usable font at all it goes to the game's own
    // centre message.
    //
    // Nothing stacks: a new message replaces whatever was showing.
    public class RuneReveal : MonoBehaviour
    {
        /// <summary>
        /// One overlay kept across scenes; Show builds it again if it is missing or destroyed.
        /// </summary>
        static RuneReveal instance;

        // Red colouring for the current message.
        bool crimson;

        static bool muted;

        // How far apart, in seconds, the letters start coming up. Longer words come
        // up quicker, so a line always resolves in about FlipSpan.
        public static float FlipStep { get; private set; } = 0.09f;
        /// <summary>
        /// Equals StepFor's 0.7 s of stagger plus one FlipTime of 0.45 s.
        /// </summary>
        public const float FlipSpan = 1.15f;      // about this long, whatever the word
        public const float FlipTime = 0.45f;      // how long one letter takes to come up

        const float FadeIn = 0.25f;
        const float RuneHold = 1.2f;              // the runes alone, before the first letter starts
        const float Hold = 2.6f;
        const float FadeOut = 0.7f;

        CanvasGroup group;
        TextMeshProUGUI label;
        RuneOverlay runes;
        float started;
        int letters;
        int clicked;
        int clickStride = 1;
        bool plain;   // shown whole, without the letter-by-letter reveal

        static readonly Color32 Calm = new Color32(168, 230, 255, 255);
        static readonly Color32 Wave = new Color32(236, 253, 255, 255);
        static readonly Color32 RedCalm = new Color32(235, 59, 66, 255);
        static readonly Color32 RedWave = new Color32(255, 196, 180, 255);

        static float StepFor(int count)
        {
            // The last letter starts 0.7 s after the first: 8 letters give a step of 0.1 s, and
            // that letter is fully up at 0.7 + 0.45 = 1.15 s.
            return count <= 1 ? 0f : Mathf.Max(0f, 0.7f / (count - 1));
        }

        public static bool Muted
        {
            get { return muted; }
            // Muting also hides a message already on screen.
            set { muted = value; if (value && instance != null) instance.gameObject.SetActive(false); }
        }

        public static void Show(string message)
        {
            Show(message, false);
        }

        public static void Show(string message, bool crimson)
        {
            // Shows nothing at all in these cases, not even the game's own message.
            if (string.IsNullOrWhiteSpace(message) || Player.m_localPlayer == null || muted) return;

            if (instance == null)
            {
                var go = new GameObject("PT_RuneReveal");
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<RuneReveal>();
                instance.Build();
            }
            // Colour first: Begin reads crimson to pick its sound.
            instance.Paint(crimson);
            instance.Begin(message);
        }

        void Paint(bool red)
        {
            if (label == null || runes == null) return;
            crimson = red;
            runes.Crimson = red;
            runes.SetMaterialDirty();
            label.outlineColor = red ? new Color32(24, 2, 2, 255) : new Color32(0, 10, 18, 255);
            // FontMaterial gives this label its own material instance, so the glow colour stays
            // off the shared font material.
            var mat = label.fontMaterial;
            if (mat != null && mat.HasProperty(ShaderUtilities.ID_GlowColor))
                mat.SetColor(ShaderUtilities.ID_GlowColor, red ? new Color32(255, 40, 36, 255) : new Color32(42, 216, 255, 255));
        }

        void Build()
        {
            // Drawn on top of the game's HUD so nothing of the game's covers it.
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 5000;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scaled against 1920 x 1080, weighing width and height equally, so the 190 px offset
            // and 1100 px box keep their place at any resolution.
            scaler.matchWidthOrHeight = 0.5f;

            group = gameObject.AddComponent<CanvasGroup>();
            // The overlay does not take clicks or focus from the game.
            group.blocksRaycasts = false;
            group.interactable = false;
            // Hidden until Begin starts a message.
            group.alpha = 0f;

            var holder = UiKit.Go("Line", transform);
            var line = holder.GetComponent<RectTransform>();
            line.anchorMin = line.anchorMax = new Vector2(0.5f, 0.5f);
            line.pivot = new Vector2(0.5f, 0.5f);
            line.anchoredPosition = new Vector2(0f, 190f);
            line.sizeDelta = new Vector2(1100f, 90f);

            label = UiKit.Text(holder.transform, "Text", "",
                50f, new Color32(168, 230, 255, 255),
                TextAlignmentOptions.Center, true);
            UiKit.Stretch(label.gameObject);
            label.raycastTarget = false;

            if (UiKit.BrandFont != null) SetFont(UiKit.BrandFont);
            label.fontStyle = FontStyles.Bold;
            label.outlineWidth = 0.32f;
            label.outlineColor = new Color32(0, 10, 18, 255);
            Glow();

            var frame = UiKit.Go("Runes", holder.transform);
            UiKit.Stretch(frame);
            runes = frame.AddComponent<RuneOverlay>();
            runes.Source = label;
        }

        void SetFont(TMP_FontAsset font)
        {
            if (font == null) return;
            label.font = font;
            if (font.material != null) label.fontSharedMaterial = font.material;
            Glow();
        }

        void Glow()
        {
            UiKit.RuneGlow(label);
        }

        // Can a font be drawn with at all - its atlas and material are whole.
        internal static bool Healthy(TMP_FontAsset font)
        {
            return font != null && font.material != null && font.atlasTexture != null;
        }

        static bool Broken(TMP_Text text)
        {
            return text == null || !Healthy(text.font);
        }

        // Swaps in the first healthy fallback font when the label's own font cannot
        // be drawn with.
        void Mend()
        {
            if (!Broken(label)) return;

            // Tried in this order; if none is healthy the label stays broken and Begin hands the
            // message to the game.
            foreach (var f in new[] { UiKit.Font(false), UiKit.Font(true), UiKit.HudFont(),
                      TMP_Settings.defaultFontAsset })
            {
                if (!Healthy(f)) continue;
                LogOnce.Say("[Весть/шрифт]", "шрифт вести испорчен - пишем шрифтом игры: " + f.name, false);
                SetFont(f);
                return;
            }
        }

        // Lays the message out once; false when the font fails on it.
        bool Measure(string message)
        {
            try
            {
                label.text = message;
                // Layout errors from the font surface here, inside the try, rather than later in
                // Update.
                label.ForceMeshUpdate(false, false);
                UiKit.SyncAtlas(label);
                return true;
            }
            catch (System.Exception ex)
            {
                LogOnce.Say("[Весть/шрифт]", "шрифт не дал разобрать весть по буквам - показываем целиком: " + ex.Message, false);
                return false;
            }
        }

        // The game's own centre-screen message.
        static void Vanilla(string message)
        {
            var localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            localPlayer.Message(MessageHud.MessageType.Center, message);
        }

        void Begin(string message)
        {
            plain = false;
            Mend();
            if (Broken(label))
            {
                // Hidden so an earlier message does not linger beside the game's own.
                gameObject.SetActive(false);
                Vanilla(message);
                return;
            }
            if (!Measure(message))
            {
                Plain(message);
                return;
            }

            // Counts every character laid out, spaces included; the stagger and click stride use
            // that count.
            letters = label.textInfo.characterCount;
            label.maxVisibleCharacters = 0;
            runes.Spell(message);
            // The instance is reused, so the previous message's progress is reset.
            runes.Revealed = 0;
            clicked = 0;
            FlipStep = StepFor(letters);
            // At most about 12 clicks per line: 30 letters give a stride of 3.
            clickStride = Mathf.Max(1, Mathf.CeilToInt(letters / 12f));

            started = Time.unscaledTime;
            group.alpha = 0f;
            gameObject.SetActive(true);

            if (crimson) RuneSfx.BlightNotice();
            else RuneSfx.Notice();
        }

        // The whole line at once, without runes or the letter-by-letter reveal.
        void Plain(string message)
        {
            plain = true;
            label.text = message;
            // Non-zero so Update keeps timing the fade; 0 means idle.
            letters = 1;
            label.maxVisibleCharacters = int.MaxValue;
            runes.Spell("");
            runes.Revealed = 0;
            runes.SetVerticesDirty();
            clicked = 0;
            started = Time.unscaledTime;
            group.alpha = 1f;
            gameObject.SetActive(true);
            RuneSfx.Notice();
        }

        void Update()
        {
            // Letters is 0 when nothing is showing, so an idle overlay does no work.
            if (label == null || letters == 0) return;
            UiKit.SyncAtlas(label);

            float t = Time.unscaledTime - started;
            // 2.35 s is RuneHold plus FlipSpan, time for every letter to come up; a message lasts
            // 5.65 s and starts fading at 4.95 s.
            float total = 2.35f + Hold + FadeOut;
            if (t > total) { group.alpha = 0f; letters = 0; return; }

            group.alpha = t < FadeIn ? t / FadeIn : t > total - FadeOut ? Mathf.Clamp01((total - t) / FadeOut) : 1f;

            if (plain) return;

            // A letter counts as shown once its own swing has reached its middle.
            float f = t - RuneHold;
            int reveal = 0;
            // A letter counts at half its FlipTime: with a step of 0.1 s, letter 3 shows at f =
            // 0.3 + 0.225 = 0.525.
            for (int i = 0; i < letters; i++)
                if (Mathf.Clamp01((f - i * FlipStep) / FlipTime) >= 0.5f) reveal = i + 1;
            if (reveal >= clicked + clickStride) { clicked = reveal; Sfx.RuneFlip(); }
            label.maxVisibleCharacters = reveal;

            runes.Revealed = reveal;
            runes.Progress = f;
            // The runes are redrawn to follow the reveal.
            runes.SetVerticesDirty();

            Squeeze(f);
        }

        // Each letter opens from its own middle while it comes up, and every visible
        // letter is tinted by a wave running along the line plus a slow pulse.
        void Squeeze(float t)
        {
            // Rebuilt from the text each frame, so last frame's squeeze and tint are not applied
            // on top of themselves.
            label.ForceMeshUpdate(false, false);
            var info = label.textInfo;
            bool moved = false, tinted = false;
            for (int i = 0; i < info.characterCount && i < letters; i++)
            {
                var ch = info.characterInfo[i];
                // Spaces and other invisible characters have no quad to change.
                if (!ch.isVisible) continue;

                float swing = Mathf.Clamp01((t - i * FlipStep) / FlipTime);
                var mesh = info.meshInfo[ch.materialReferenceIndex];
                int v = ch.vertexIndex;
                if (swing < 1f)
                {
                    // For the first half of its swing a letter is a line at its middle, then
                    // widens to full width, in step with the moment it counts as shown.
                    float open = Mathf.Clamp01((swing - 0.5f) / 0.5f);
                    float mid = (ch.bottomLeft.x + ch.topRight.x) * 0.5f;
                    for (int k = 0; k < 4; k++)
                        mesh.vertices[v + k].x = mid + (mesh.vertices[v + k].x - mid) * open;
                    moved = true;
                }

                float point = info.characterCount <= 1 ? 0.5f : (float)i / (info.characterCount - 1);
                // The streak's centre runs from -0.25 to 1.25 and repeats about every 4.4 s (1.5 /
                // 0.34); letters within 0.22 of it are lit.
                float wave = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Repeat(Time.unscaledTime * 0.34f, 1.5f) - 0.25f - point) / 0.22f);
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.4f + i * 1.7f);
                // Mostly the squared wave, so the highlight is a narrow streak; the pulse adds at
                // most 15%.
                float mix = Mathf.Clamp01(wave * wave * 0.85f + pulse * 0.15f);
                Color32 c = crimson ? Color32.Lerp(RedCalm, RedWave, mix) : Color32.Lerp(Calm, Wave, mix);
                for (int k = 0; k < 4; k++)
                    mesh.colors32[v + k] = c;
                tinted = true;
            }
            // Pushes the edited vertices and colours without laying the text out again.
            if (moved || tinted)
                label.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
        }
    }
}
