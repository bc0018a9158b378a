/*
 * Draws a rune-to-letter flip reveal on TextMeshPro labels and plays the embedded sound effects
 * that go with it. CorruptedLabel.Attach restyles a label and puts a crimson RuneOverlay child
 * over it; each label's Update then moves one shared static progress value toward a target once
 * per frame, and Apply turns it into per-letter phases. A letter's phase runs from 0 to 1,
 * starting 0.06 progress units after the letter before it. Below 0.5 the overlay draws a rune that
 * narrows to nothing, and from 0.5 on the label shows the real character widening back to full
 * size. RuneSfx reads raw PCM resources into clips on first use and plays them on persistent audio
 * sources until Forget resets it.
 */
using System;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// Mesh-only graphic that draws one rune quad per not-yet-revealed character of Source, placed
    /// from the character geometry TMP stored in Source.textInfo, so Source must have laid out its
    /// text before this populates. Glyph indices come from Spell. Revealed and Progress are set by
    /// the owner, which must also call SetVerticesDirty for changes to show.
    /// </summary>
    public class RuneOverlay : MaskableGraphic
    {
        public TMP_Text Source;

        /// <summary>
        /// Number of leading characters already shown as real text; the mesh loop starts at this
        /// index, so those characters get no rune.
        /// </summary>
        public int Revealed;

        /// <summary>
        /// Shared reveal clock: letter i's phase is (Progress - i * StepNow) / 0.45, clamped to
        /// 0..1.
        /// </summary>
        public float Progress;

        /// <summary>
        /// Switches the texture, the glyph fallback in Spell and the drawing path in OnPopulateMesh
        /// to the crimson variant with its glow quad.
        /// </summary>
        public bool Crimson;

        /// <summary>
        /// Any negative value means RuneReveal.FlipStep is used instead; see StepNow.
        /// </summary>
        public float Step = -1f;

        /// <summary>
        /// Glyph index for each character of the spelled message; a negative entry means no rune at
        /// that position.
        /// </summary>
        private int[] letters = new int[0];

        private float StepNow
        {
            get
            {
                // The negated test also sends NaN to RuneReveal.FlipStep, because any comparison
                // with NaN is false.
                if (!(Step >= 0f))
                {
                    return RuneReveal.FlipStep;
                }
                return Step;
            }
        }

        /// <summary>
        /// Crimson mode prefers the abyssal-runes-white zone texture when UiKit.Zone returns one.
        /// Otherwise it uses the rune atlas sprite's texture, then the base texture. Quad maps UVs
        /// onto a 7 by 4 grid spanning the whole returned texture.
        /// </summary>
        public override Texture mainTexture
        {
            get
            {
                if (Crimson)
                {
                    Texture2D texture2D = UiKit.Zone("abyssal-runes-white", false);
                    if (texture2D != null)
                    {
                        return texture2D;
                    }
                }
                Sprite runeAtlas = UiKit.RuneAtlas;
                if (runeAtlas == null)
                {
                    return base.mainTexture;
                }
                return runeAtlas.texture;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // Off, so the overlay never takes pointer events meant for the label or for anything
            // under it.
            raycastTarget = false;
        }

        /// <summary>
        /// Rebuilds the glyph indices for message, which must not be null. Pass the same text the
        /// Source shows so the indices line up with its characters. The mesh only changes after
        /// SetVerticesDirty.
        /// </summary>
        public void Spell(string message)
        {
            // Mathf.Max keeps the requested length at 1 or more for an empty string.
            letters = RuneLine.Spell(message, Mathf.Max(1, message.Length));
            if (!Crimson)
            {
                return;
            }
            // Crimson mode gives a glyph to every non-space position left without one. The glyph
            // comes from the character code and index, so the same text always gets the same
            // runes. The result stays in 0..27, the 28 cells Quad addresses; for example 'A' (65)
            // at index 0 gives 455 % 28 = 7.
            for (int i = 0; i < letters.Length; i++)
            {
                if (letters[i] < 0 && i < message.Length && message[i] != ' ')
                {
                    letters[i] = (message[i] * 7 + i) % 28;
                }
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Cleared first, so every early return below leaves an empty mesh rather than stale
            // quads.
            vh.Clear();
            // RuneAtlas is required even in crimson mode, where the texture itself may come from
            // UiKit.Zone.
            if (Source == null || letters.Length == 0 || UiKit.RuneAtlas == null)
            {
                return;
            }

            TMP_TextInfo textInfo = Source.textInfo;
            if (textInfo == null || textInfo.characterCount == 0)
            {
                return;
            }

            // Stops at the shorter of the laid-out character count and the glyph array, so text
            // changed without a fresh Spell cannot index past letters.
            for (int i = Revealed; i < textInfo.characterCount && i < letters.Length; i++)
            {
                TMP_CharacterInfo tMP_CharacterInfo = textInfo.characterInfo[i];
                if (tMP_CharacterInfo.character == ' ' || letters[i] < 0)
                {
                    continue;
                }

                // Per-letter phase. With StepNow 0.06 and Progress 0.3, letter 2 gets (0.3 - 0.12)
                // / 0.45 = 0.4, so its rune is still drawn. From 0.5 on, the label's own character
                // takes over and the rune is skipped.
                float num = Mathf.Clamp01((Progress - (float)i * StepNow) / 0.45f);
                if (num >= 0.5f)
                {
                    continue;
                }

                // Horizontal scale: 1 at phase 0, falling to 0 at phase 0.5; the 0.4 example gives
                // 0.2.
                float num2 = 1f - num / 0.5f;
                // Quad centre x, half-width narrowed by the flip scale, and a vertical span from
                // 12% of the ascent below the baseline to 92% above it.
                float num3 = (tMP_CharacterInfo.bottomLeft.x + tMP_CharacterInfo.topRight.x) * 0.5f;
                float num4 = (tMP_CharacterInfo.topRight.x - tMP_CharacterInfo.bottomLeft.x) * 0.5f * num2;
                float num5 = tMP_CharacterInfo.baseLine - (tMP_CharacterInfo.ascender - tMP_CharacterInfo.baseLine) * 0.12f;
                float num6 = tMP_CharacterInfo.baseLine + (tMP_CharacterInfo.ascender - tMP_CharacterInfo.baseLine) * 0.92f;
                float unscaledTime = Time.unscaledTime;
                // Pulse between 0.5 and 1, offset by index so neighbouring runes shimmer out of
                // step; only the plain path uses it.
                float num7 = 0.75f + 0.25f * Mathf.Sin(unscaledTime * 5f + (float)i);
                if (Crimson)
                {
                    // Crimson runes are square: each side is 1.25 times the ascender-to-descender
                    // height, centred between the two, and the flip scale narrows only the width.
                    float num8 = (tMP_CharacterInfo.ascender + tMP_CharacterInfo.descender) * 0.5f;
                    float num9 = (tMP_CharacterInfo.ascender - tMP_CharacterInfo.descender) * 1.25f;
                    num4 = num9 * 0.5f * num2;
                    num5 = num8 - num9 * 0.5f;
                    num6 = num8 + num9 * 0.5f;
                    // Letter position along the line, 0 at the first glyph and 1 at the last; a
                    // single glyph sits at 0.5, which avoids dividing by zero.
                    float num10 = ((letters.Length <= 1) ? 0.5f : ((float)i / (float)(letters.Length - 1)));
                    // A highlight band sweeps the line. The repeated time minus 0.25 runs from
                    // -0.25 to 1.25 every 1.5 / 0.34 ≈ 4.4 s, and a letter is fully lit at the
                    // band centre, fading to nothing 0.2 away. Part of each cycle falls off both
                    // ends of the line, which leaves a pause between sweeps.
                    float num11 = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Repeat(unscaledTime * 0.34f, 1.5f) - 0.25f - num10) / 0.2f);
                    float num12 = 0.5f + 0.5f * Mathf.Sin(unscaledTime * 2.45f + (float)i * 1.3f);
                    // Base tint between halo and energy follows num12; Color.Lerp clamps the top
                    // value of 1.04 to 1. The tint is then pulled toward the core colour by the
                    // squared highlight, which sharpens the sweep's peak.
                    Color color = Color.Lerp(Color.Lerp(PortalZone.CrimsonHalo, PortalZone.CrimsonEnergy, 0.62f + 0.42f * num12), PortalZone.CrimsonCore, num11 * num11);
                    // Alpha fades with the flip, from the graphic's full alpha down to 35% of it
                    // as the rune narrows.
                    float num13 = base.color.a * (0.35f + 0.65f * num2);
                    Quad(vh, num3 - num4, num3 + num4, num5, num6, letters[i], new Color(color.r, color.g, color.b, num13));
                    // A second quad with the same glyph is added after the first. It is 18% of the
                    // half-width wider on each side and 9% of the height taller at each end,
                    // tinted with the energy colour, and its alpha rises from 36% to 76% of num13
                    // under the highlight.
                    float num14 = num4 * 0.18f;
                    float num15 = (num6 - num5) * 0.09f;
                    Quad(vh, num3 - num4 - num14, num3 + num4 + num14, num5 - num15, num6 + num15, letters[i], new Color(PortalZone.CrimsonEnergy.r, PortalZone.CrimsonEnergy.g, PortalZone.CrimsonEnergy.b, num13 * (0.36f + 0.4f * num11)));
                    continue;
                }

                // Plain runes blend 30% to 60% of the way from Mid to Bright with the pulse; alpha
                // follows the same flip fade as the crimson path.
                Color color2 = Color.Lerp(RuneLine.Mid, RuneLine.Bright, num7 * 0.6f);
                Quad(vh, num3 - num4, num3 + num4, num5, num6, letters[i], new Color(color2.r, color2.g, color2.b, base.color.a * (0.35f + 0.65f * num2)));
            }
        }

        /// <summary>
        /// Adds one textured quad covering x0..x1 and y0..y1. Its UVs select cell glyph of a
        /// 7-column, 4-row grid, counted left to right from the top row: glyph 10 gives column 3
        /// and row 1, so u runs 3/7..4/7 and v 0.5..0.75. Vertices are indexed from the helper's
        /// current count, so any number of quads can be appended.
        /// </summary>
        private void Quad(VertexHelper vh, float x0, float x1, float y0, float y1, int glyph, Color c)
        {
            int num = glyph % 7;
            int num2 = glyph / 7;
            float num3 = (float)num / 7f;
            float num4 = (float)(num + 1) / 7f;
            float y2 = 1f - (float)num2 / 4f;
            float y3 = 1f - (float)(num2 + 1) / 4f;
            int currentVertCount = vh.currentVertCount;
            vh.AddVert(new Vector3(x0, y0), c, new Vector2(num3, y3));
            vh.AddVert(new Vector3(x0, y1), c, new Vector2(num3, y2));
            vh.AddVert(new Vector3(x1, y1), c, new Vector2(num4, y2));
            vh.AddVert(new Vector3(x1, y0), c, new Vector2(num4, y3));
            // Two triangles share the diagonal from the bottom-left to the top-right vertex.
            vh.AddTriangle(currentVertCount, currentVertCount + 1, currentVertCount + 2);
            vh.AddTriangle(currentVertCount, currentVertCount + 2, currentVertCount + 3);
        }
    }

    /// <summary>
    /// Restyles a TMP label as glowing crimson text and reveals it letter by letter, in step with a
    /// RuneOverlay child, while ItemTooltip.AltHeld is true, then hides it again when released. All
    /// instances share one static progress, so every corrupted label on screen reveals together.
    /// </summary>
    public class CorruptedLabel : MonoBehaviour
    {
        /// <summary>
        /// Apply and Attach use the literal 0.06, not this constant. The overlay and the label must
        /// use the same delay for runes and letters to hand over at the same moment.
        /// </summary>
        private const float Step = 0.06f;

        /// <summary>
        /// Base text colour, and the start of the per-letter shimmer in Apply.
        /// </summary>
        private static readonly Color32 Ink = new Color32(235, 59, 66, 255);

        /// <summary>
        /// Shimmer end colour; Apply blends at most 25% of the way toward it.
        /// </summary>
        private static readonly Color32 Hot = new Color32(byte.MaxValue, 178, 161, 255);

        /// <summary>
        /// Shared reveal clock, moved at most one unit per unscaled second.
        /// </summary>
        private static float progress;

        /// <summary>
        /// Frame in which progress last advanced, so it advances once per frame however many labels
        /// update.
        /// </summary>
        private static int tickedFrame = -1;

        /// <summary>
        /// Largest Span among the labels that updated since the last tick, so the shared progress
        /// runs far enough for the longest label.
        /// </summary>
        private static float spanMax;

        private TextMeshProUGUI label;

        private RuneOverlay runes;

        /// <summary>
        /// Character count from the label's last layout; 0 makes Apply count again.
        /// </summary>
        private int letters;

        /// <summary>
        /// Progress at which the last letter's phase reaches 1: 0.45 for the final letter plus 0.06
        /// for each letter before it. Ten letters give 0.45 + 0.54 = 0.99.
        /// </summary>
        private float Span => 0.45f + 0.06f * (float)Mathf.Max(0, letters - 1);

        /// <summary>
        /// Adds the component to text's object and sets up styling and the overlay; a null text is
        /// ignored.
        /// </summary>
        public static void Attach(TextMeshProUGUI text)
        {
            if (text == null)
            {
                return;
            }

            CorruptedLabel corruptedLabel = text.gameObject.AddComponent<CorruptedLabel>();
            corruptedLabel.label = text;
            // Font choice: the brand font if RuneReveal.Healthy accepts it, otherwise the first
            // accepted font in the fallback list; if none passes, the label keeps its current
            // font.
            TMP_FontAsset tMP_FontAsset = (RuneReveal.Healthy(UiKit.BrandFont) ? UiKit.BrandFont : null);
            if (tMP_FontAsset == null)
            {
                TMP_FontAsset[] array = new TMP_FontAsset[4]
                {
                    UiKit.Font(title: true),
                    UiKit.Font(title: false),
                    UiKit.HudFont(),
                    TMP_Settings.defaultFontAsset
                };
                foreach (TMP_FontAsset tMP_FontAsset2 in array)
                {
                    if (RuneReveal.Healthy(tMP_FontAsset2))
                    {
                        tMP_FontAsset = tMP_FontAsset2;
                        break;
                    }
                }
            }

            if (tMP_FontAsset != null)
            {
                text.font = tMP_FontAsset;
                text.fontSharedMaterial = tMP_FontAsset.material;
            }

            text.fontStyle = FontStyles.Bold;
            text.color = Ink;
            UiKit.TextOutline(text, 0.3f, new Color32(20, 3, 3, byte.MaxValue));
            // fontMaterial is the label's own instance material, so the glow below affects this
            // label only. Each property is set only if the shader has it, and any exception ends
            // the glow setup without failing the attach.
            Material fontMaterial = text.fontMaterial;
            try
            {
                fontMaterial.EnableKeyword(ShaderUtilities.Keyword_Glow);
                if (fontMaterial.HasProperty(ShaderUtilities.ID_GlowColor))
                {
                    fontMaterial.SetColor(ShaderUtilities.ID_GlowColor, new Color32(153, 31, 53, byte.MaxValue));
                }

                if (fontMaterial.HasProperty(ShaderUtilities.ID_GlowPower))
                {
                    fontMaterial.SetFloat(ShaderUtilities.ID_GlowPower, 0.7f);
                }

                if (fontMaterial.HasProperty(ShaderUtilities.ID_GlowOuter))
                {
                    fontMaterial.SetFloat(ShaderUtilities.ID_GlowOuter, 0.4f);
                }

                if (fontMaterial.HasProperty(ShaderUtilities.ID_GlowInner))
                {
                    fontMaterial.SetFloat(ShaderUtilities.ID_GlowInner, 0.08f);
                }
            }
            catch
            {
            }

            // The Runes child is anchored at the label's pivot with the label's size, so it covers
            // the same rect; Apply re-checks the size on every update.
            GameObject obj = UiKit.Go("Runes", text.transform);
            RectTransform component = obj.GetComponent<RectTransform>();
            RectTransform rectTransform = text.rectTransform;
            RectTransform obj2 = component;
            obj2.anchorMin = (obj2.anchorMax = rectTransform.pivot);
            component.pivot = rectTransform.pivot;
            component.anchoredPosition = Vector2.zero;
            component.sizeDelta = rectTransform.rect.size;
            corruptedLabel.runes = obj.AddComponent<RuneOverlay>();
            corruptedLabel.runes.Source = text;
            corruptedLabel.runes.Crimson = true;
            corruptedLabel.runes.Step = 0.06f;
            corruptedLabel.runes.Spell(text.text);
            // Forcing the mesh fills textInfo, so the character count is known before the first
            // Apply.
            text.ForceMeshUpdate();
            UiKit.SyncAtlas(text);
            corruptedLabel.letters = text.textInfo.characterCount;
            corruptedLabel.Apply();
        }

        /// <summary>
        /// In each frame, the first label to update moves the shared progress toward spanMax while
        /// Alt is held, or back toward 0 otherwise; every label then applies the result.
        /// </summary>
        private void Update()
        {
            if (label == null)
            {
                return;
            }

            // Folded in before the frame check, so the first label of a frame also counts toward
            // the target.
            spanMax = Mathf.Max(spanMax, Span);
            if (tickedFrame != Time.frameCount)
            {
                tickedFrame = Time.frameCount;
                float target = (ItemTooltip.AltHeld ? spanMax : 0f);
                // Restarts the maximum for the next frame from this label's span; labels updating
                // later in this frame add theirs after it. With labels of 5 and 12 letters (spans
                // 0.69 and 1.11), progress climbs to 1.11 in about 1.1 s, so the longer label
                // finishes too.
                spanMax = Span;
                progress = Mathf.MoveTowards(progress, target, Time.unscaledDeltaTime);
            }

            Apply();
        }

        /// <summary>
        /// Turns the shared progress into what is shown: how many characters TMP displays, where
        /// the overlay's runes begin, and the width and tint of each displayed character.
        /// maxVisibleCharacters is set and the mesh rebuilt before the vertices are edited, and the
        /// edits are pushed with UpdateVertexData at the end; a rebuild after the edits would
        /// discard them.
        /// </summary>
        private void Apply()
        {
            // While the stored count is still 0, an active label is laid out again and recounted.
            if (letters == 0 && label.isActiveAndEnabled)
            {
                label.ForceMeshUpdate();
                letters = label.textInfo.characterCount;
            }

            RectTransform rectTransform = (RectTransform)runes.transform;
            RectTransform rectTransform2 = label.rectTransform;
            // Follows label resizes, so the overlay keeps covering the text.
            if (rectTransform.sizeDelta != rectTransform2.rect.size)
            {
                rectTransform.anchorMin = (rectTransform.anchorMax = rectTransform2.pivot);
                rectTransform.pivot = rectTransform2.pivot;
                rectTransform.anchoredPosition = Vector2.zero;
                rectTransform.sizeDelta = rectTransform2.rect.size;
            }

            // Phases fall as the index rises, so this ends as one past the last letter whose phase
            // reached 0.5. At progress 0.3, letters 0 and 1 reach 0.667 and 0.533 while letter 2
            // has 0.4, giving 2.
            int maxVisibleCharacters = 0;
            for (int i = 0; i < letters; i++)
            {
                if (Mathf.Clamp01((progress - (float)i * 0.06f) / 0.45f) >= 0.5f)
                {
                    maxVisibleCharacters = i + 1;
                }
            }

            label.maxVisibleCharacters = maxVisibleCharacters;
            // The overlay starts drawing runes exactly where visible text stops, so each letter
            // shows either as a rune or as text.
            runes.Revealed = maxVisibleCharacters;
            runes.Progress = progress;
            runes.SetVerticesDirty();
            label.ForceMeshUpdate();
            UiKit.SyncAtlas(label);
            TMP_TextInfo textInfo = label.textInfo;
            bool flag = false;
            for (int j = 0; j < textInfo.characterCount && j < letters; j++)
            {
                TMP_CharacterInfo tMP_CharacterInfo = textInfo.characterInfo[j];
                if (!tMP_CharacterInfo.isVisible)
                {
                    continue;
                }

                float num = Mathf.Clamp01((progress - (float)j * 0.06f) / 0.45f);
                TMP_MeshInfo tMP_MeshInfo = textInfo.meshInfo[tMP_CharacterInfo.materialReferenceIndex];
                int vertexIndex = tMP_CharacterInfo.vertexIndex;
                // Width scale goes from 0 at phase 0.5 to 1 at phase 1, mirroring the rune's
                // narrowing so each letter seems to flip from rune to text; phase 0.75 gives 0.5.
                float num2 = ((num < 1f) ? Mathf.Clamp01((num - 0.5f) / 0.5f) : 1f);
                float num3 = (tMP_CharacterInfo.bottomLeft.x + tMP_CharacterInfo.topRight.x) * 0.5f;
                for (int k = 0; k < 4; k++)
                {
                    // Each of the four vertices is pulled toward the character's centre x; heights
                    // are left alone.
                    tMP_MeshInfo.vertices[vertexIndex + k].x = num3 + (tMP_MeshInfo.vertices[vertexIndex + k].x - num3) * num2;
                }

                // Per-letter shimmer from 0 to 1, offset by index, blending Ink at most a quarter
                // of the way toward Hot.
                float num4 = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.2f + (float)j * 1.7f);
                Color32 color = Color32.Lerp(Ink, Hot, num4 * 0.25f);
                for (int l = 0; l < 4; l++)
                {
                    tMP_MeshInfo.colors32[vertexIndex + l] = color;
                }

                flag = true;
            }

            // Vertex data is re-uploaded only when at least one character was edited.
            if (flag)
            {
                label.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
            }
        }
    }

    /// <summary>
    /// Each sound is loaded on first use, and its tried flag stops a failed load from being retried
    /// until Forget clears it. Every play is skipped while Plugin.TreeSounds is off, and the volume
    /// is worked out again on each play from the game's SFX slider.
    /// </summary>
    public static class RuneSfx
    {
        /// <summary>
        /// Load uses the literal 5 both for the flip clips it reads and for the size of the voice
        /// pool.
        /// </summary>
        private const int Voices = 5;

        private static AudioClip[] clips;

        private static AudioSource[] voices;

        /// <summary>
        /// Round-robin counter; Flip takes it modulo the pool size.
        /// </summary>
        private static int voice;

        private static bool tried;

        private static AudioClip burst;

        private static AudioSource bursts;

        private static bool burstTried;

        private static AudioClip notice;

        private static AudioSource notices;

        private static bool noticeTried;

        private static AudioClip blight;

        private static bool blightTried;

        /// <summary>
        /// Readable status text; Bind overwrites it on every play with the slider value, the
        /// loudness and the resulting volume.
        /// </summary>
        public static string Last = "звук ещё не играл";

        /// <summary>
        /// Loads flip clips 1 to 5, keeping those that read successfully, then creates one
        /// persistent object carrying five non-spatial, non-looping sources. If no clip loads, it
        /// logs a warning and leaves clips and voices null, so Flip does nothing.
        /// </summary>
        private static void Load()
        {
            if (tried)
            {
                return;
            }

            tried = true;
            System.Collections.Generic.List<AudioClip> list = new System.Collections.Generic.List<AudioClip>();
            for (int i = 1; i <= 5; i++)
            {
                AudioClip audioClip = Read("PassiveTree.rune-flip-" + i + ".pcm", "Path of Selnotix rune flip " + i);
                if (audioClip != null)
                {
                    list.Add(audioClip);
                }
            }

            if (list.Count == 0)
            {
                Plugin.Log?.LogWarning("Звук переворота рун не загрузился: вести будут молчать");
                return;
            }

            clips = list.ToArray();
            GameObject gameObject = new GameObject("PT_RuneSfx");
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            voices = new AudioSource[5];
            for (int j = 0; j < 5; j++)
            {
                AudioSource audioSource = gameObject.AddComponent<AudioSource>();
                audioSource.playOnAwake = false;
                audioSource.loop = false;
                audioSource.spatialBlend = 0f;
                audioSource.volume = 0.26f;
                voices[j] = audioSource;
            }
        }

        /// <summary>
        /// Sends the source straight to output with no mixer group and sets its volume to the SFX
        /// slider times loudness, clamped to 0..1, replacing the volume set at creation. With the
        /// slider at 0.5, loudness 1.8 gives 0.9; at 0.8 it gives 1.44, clamped to 1.
        /// </summary>
        private static void Bind(AudioSource source, float loudness)
        {
            source.outputAudioMixerGroup = null;
            float num = Mathf.Clamp01(AudioMan.GetSFXVolume());
            source.volume = Mathf.Clamp01(num * loudness);
            Last = $"ползунок {num:0.00}, доля {loudness:0.00}, итог {source.volume:0.00}";
        }

        /// <summary>
        /// Decodes a resource of signed 16-bit little-endian samples, interleaved stereo at 48 kHz,
        /// into a clip; 96,000 bytes give 48,000 samples, 24,000 frames and 0.5 s. SetData is found
        /// by reflection with the (float[], int) signature, and the clip is returned only if that
        /// call returns true. A missing resource, a missing method or any exception gives null; an
        /// exception also logs a warning.
        /// </summary>
        private static AudioClip Read(string resource, string name)
        {
            try
            {
                using Stream stream = typeof(RuneSfx).Assembly.GetManifestResourceStream(resource);
                if (stream == null)
                {
                    return null;
                }

                using BinaryReader binaryReader = new BinaryReader(stream);
                // Two bytes per sample; checked makes a stream longer than int range throw, which
                // lands in the catch.
                float[] array = new float[checked((int)stream.Length) / 2];
                for (int i = 0; i < array.Length; i++)
                {
                    // Dividing by 32768 maps the 16-bit range to -1 up to just under 1.
                    array[i] = (float)binaryReader.ReadInt16() / 32768f;
                }

                AudioClip audioClip = AudioClip.Create(name, array.Length / 2, 2, 48000, stream: false);
                MethodInfo method = typeof(AudioClip).GetMethod("SetData", new Type[2]
                {
                    typeof(float[]),
                    typeof(int)
                });
                if (method != null && (bool)method.Invoke(audioClip, new object[2] { array, 0 }))
                {
                    return audioClip;
                }

                return null;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Звук переворота рун не прочитан: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Plays a random flip clip on the next voice in rotation, with pitch varied between 0.92
        /// and 1.08, so rapid flips are spread across the five sources.
        /// </summary>
        public static void Flip()
        {
            if (!Plugin.TreeSounds.Value)
            {
                return;
            }

            Load();
            if (clips == null || voices == null)
            {
                return;
            }

            AudioSource audioSource = voices[voice++ % voices.Length];
            if (audioSource == null)
            {
                return;
            }

            Bind(audioSource, 0.9f);
            audioSource.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
            audioSource.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)]);
        }

        /// <summary>
        /// The burst clip and its own persistent source are created on the first call only; Stop is
        /// called on that source before each new burst plays.
        /// </summary>
        public static void Burst()
        {
            if (!Plugin.TreeSounds.Value)
            {
                return;
            }

            if (!burstTried)
            {
                burstTried = true;
                burst = Read("PassiveTree.portal-burst.pcm", "Path of Selnotix portal burst");
                if (burst != null)
                {
                    GameObject gameObject = new GameObject("PT_PortalBurstSfx");
                    UnityEngine.Object.DontDestroyOnLoad(gameObject);
                    bursts = gameObject.AddComponent<AudioSource>();
                    bursts.playOnAwake = false;
                    bursts.loop = false;
                    bursts.spatialBlend = 0f;
                    bursts.volume = 0.65f;
                }
            }

            if (burst == null || bursts == null)
            {
                return;
            }

            Bind(bursts, 0.7f);
            bursts.Stop();
            bursts.PlayOneShot(burst);
        }

        /// <summary>
        /// Same lazy setup as Burst. Loudness 1.8 lets the notice reach full volume once the slider
        /// is at about 0.56 or above.
        /// </summary>
        public static void Notice()
        {
            if (!Plugin.TreeSounds.Value)
            {
                return;
            }

            if (!noticeTried)
            {
                noticeTried = true;
                notice = Read("PassiveTree.rune-notice.pcm", "Path of Selnotix rune notice");
                if (notice != null)
                {
                    GameObject gameObject = new GameObject("PT_RuneNoticeSfx");
                    UnityEngine.Object.DontDestroyOnLoad(gameObject);
                    notices = gameObject.AddComponent<AudioSource>();
                    notices.playOnAwake = false;
                    notices.loop = false;
                    notices.spatialBlend = 0f;
                    notices.volume = 0.7f;
                }
            }

            if (notice == null || notices == null)
            {
                return;
            }

            Bind(notices, 1.8f);
            notices.Stop();
            notices.PlayOneShot(notice);
        }

        /// <summary>
        /// Plays the blight clip on the notice source, or only the regular notice when the blight
        /// resource does not load. Notice() runs first in both branches: it creates the notice
        /// source on first use and starts the notice clip, and Stop is then called on that same
        /// source before blight plays.
        /// </summary>
        public static void BlightNotice()
        {
            if (!Plugin.TreeSounds.Value)
            {
                return;
            }

            if (!blightTried)
            {
                blightTried = true;
                blight = Read("PassiveTree.blight-notice.pcm", "Path of Selnotix blight notice");
            }

            if (blight == null)
            {
                Notice();
                return;
            }

            Notice();
            // When the notice clip failed to load, Notice() created no source, so one is made
            // here; Bind sets its volume below.
            if (notice == null && notices == null)
            {
                GameObject gameObject = new GameObject("PT_RuneNoticeSfx");
                UnityEngine.Object.DontDestroyOnLoad(gameObject);
                notices = gameObject.AddComponent<AudioSource>();
                notices.playOnAwake = false;
                notices.loop = false;
                notices.spatialBlend = 0f;
            }

            if (notices == null)
            {
                return;
            }

            Bind(notices, 1.8f);
            notices.Stop();
            notices.PlayOneShot(blight);
        }

        /// <summary>
        /// Destroys the DontDestroyOnLoad objects already created, then clears references and
        /// flags.
        /// </summary>
        public static void Forget()
        {
            // All five voices live on one object, so destroying the first voice's object removes
            // the whole pool.
            if (voices != null && voices.Length > 0 && voices[0] != null)
            {
                UnityEngine.Object.Destroy(voices[0].gameObject);
            }
            if (bursts != null)
            {
                UnityEngine.Object.Destroy(bursts.gameObject);
            }
            if (notices != null)
            {
                UnityEngine.Object.Destroy(notices.gameObject);
            }
            // With the tried flags cleared, the next play of each sound reads its resource again.
            tried = false;
            clips = null;
            voices = null;
            voice = 0;
            burstTried = false;
            burst = null;
            bursts = null;
            noticeTried = false;
            notice = null;
            notices = null;
            blightTried = false;
            blight = null;
        }
    }
}
