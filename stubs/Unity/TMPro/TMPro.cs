// Stand-in for the Unity engine: TextMesh Pro (TMPro text, input field, dropdown, font and sprite assets); values kept, no text laid out.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum FontWeight { Thin = 100, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    [Flags] public enum TMP_VertexDataUpdateFlags { None = 0, Vertices = 1, Uv0 = 2, Uv2 = 4, Uv4 = 8, Colors32 = 16, All = 255 }
    public enum TMP_TextElementType { Character, Sprite }
    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3; }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int lineNumber, vertexIndex, materialReferenceIndex;
        public TMP_TextElementType elementType;
        public bool isVisible;
        public float origin, ascender, descender, baseLine, xAdvance;
        public Vector3 bottomLeft, topRight, bottomRight;
        public Color32 color;
    }

    public struct TMP_LinkInfo
    {
        public int linkTextfirstCharacterIndex, linkTextLength;
        internal string m_id, m_text;
        public string GetLinkID() => m_id ?? string.Empty;
        public string GetLinkText() => m_text ?? string.Empty;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public Vector3[] vertices;
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public int characterCount, linkCount, lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        [SerializeField] string m_Version;
        public Material material;
        public FaceInfo faceInfo { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Texture2D atlasTexture { get; set; }
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public static TMP_FontAsset CreateFontAsset(Font font) => CreateFontAsset(font, 90, 9, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024, AtlasPopulationMode.Dynamic);
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
            => font == null ? null : new TMP_FontAsset { name = font.name, atlasPopulationMode = atlasPopulationMode, material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
        /// <summary>
        /// Always false here; TextMesh Pro looks the character up in the font's character table.
        /// </summary>
        public bool HasCharacter(char character) => false;
        /// <summary>
        /// Every character is reported missing, and success comes only for null or empty input;
        /// TextMesh Pro adds glyphs to the atlas of a dynamic font.
        /// </summary>
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false) { missingCharacters = characters ?? ""; return string.IsNullOrEmpty(characters); }
    }

    public class TMP_SpriteGlyph : Glyph
    {
        public Sprite sprite;
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex, Sprite sprite) : base(index, metrics, glyphRect, scale, atlasIndex) { this.sprite = sprite; }
    }
    public class TMP_SpriteCharacter
    {
        /// <summary>
        /// The sprite asset argument is not stored in this stub, while TextMesh Pro keeps it on the
        /// character.
        /// </summary>
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph) { this.unicode = unicode; this.glyph = glyph; }
        public uint unicode { get; set; }
        public Glyph glyph { get; set; }
        public string name { get; set; }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteAsset> fallbackSpriteAssets;
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new List<TMP_SpriteCharacter>();
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; set; } = new List<TMP_SpriteGlyph>();
        /// <summary>
        /// Does nothing here; TextMesh Pro rebuilds its character and glyph lookup dictionaries.
        /// </summary>
        public void UpdateLookupTables() { }
    }

    public class TMP_Settings : ScriptableObject
    {
        static TMP_Settings s_Instance;
        [SerializeField] TMP_FontAsset m_defaultFontAsset;
        [SerializeField] TMP_SpriteAsset m_defaultSpriteAsset;
        public static TMP_Settings instance => s_Instance ??= CreateInstance<TMP_Settings>();
        public static TMP_FontAsset defaultFontAsset => instance.m_defaultFontAsset;
        public static TMP_SpriteAsset defaultSpriteAsset => instance.m_defaultSpriteAsset;
    }

    public static class ShaderUtilities
    {
        public static int ID_MainTex = Shader.PropertyToID("_MainTex");
        public static int ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
        public static int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static int ID_GlowColor = Shader.PropertyToID("_GlowColor");
        public static int ID_GlowOffset = Shader.PropertyToID("_GlowOffset");
        public static int ID_GlowInner = Shader.PropertyToID("_GlowInner");
        public static int ID_GlowOuter = Shader.PropertyToID("_GlowOuter");
        public static int ID_GlowPower = Shader.PropertyToID("_GlowPower");
        public static string Keyword_Glow = "GLOW_ON";
        public static string Keyword_Underlay = "UNDERLAY_ON";
    }

    public static class TMP_TextUtilities
    {
        /// <summary>
        /// Always -1 here, so no link is ever hit; TextMesh Pro returns the index of the link under
        /// the position.
        /// </summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) => -1;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        Color m_fontColor = Color.white;
        TMP_TextInfo m_textInfo;
        public virtual string text { get => m_text; set { m_text = value ?? ""; havePropertiesChanged = true; } }
        public void SetText(string sourceText) => text = sourceText;
        public override Color color { get => m_fontColor; set => m_fontColor = value; }
        public float alpha { get => m_fontColor.a; set { var c = m_fontColor; c.a = value; m_fontColor = c; } }
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public virtual Material fontMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public bool richText { get; set; } = true;
        public bool extraPadding { get; set; }
        public VertexGradient colorGradient { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public Vector4 margin { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        /// <summary>
        /// Truncation, bounds and preferred sizes are fixed values here because no text is laid
        /// out, while TextMesh Pro computes them from the generated layout.
        /// </summary>
        public bool isTextTruncated => false;
        public TMP_SpriteAsset spriteAsset { get; set; }
        public bool havePropertiesChanged { get; set; }
        public Mesh mesh { get; protected set; }
        public TMP_TextInfo textInfo => m_textInfo ??= new TMP_TextInfo();
        public Bounds textBounds => default;
        public float preferredWidth => 0f;
        public float preferredHeight => 0f;
        /// <summary>
        /// Only clears the change flag; TextMesh Pro regenerates the mesh and refills textInfo,
        /// which stays empty here.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { havePropertiesChanged = false; }
        public virtual void UpdateMeshPadding() { }
        public virtual void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }
        public Vector2 GetPreferredValues() => Vector2.zero;
        public Vector2 GetPreferredValues(float width, float height) => Vector2.zero;
        public Vector2 GetPreferredValues(string text) => Vector2.zero;
        public Vector2 GetPreferredValues(string text, float width, float height) => Vector2.zero;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
    }

    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        protected enum EditState { Continue, Finish }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        string m_Text = "";
        bool m_Focused;
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(value);
        }
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public Graphic placeholder { get; set; }
        public float pointSize { get; set; }
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public OnValidateInput onValidateInput { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public Color caretColor { get; set; } = new Color(0.196f, 0.196f, 0.196f, 1f);
        public bool customCaretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public float caretBlinkRate { get; set; } = 0.85f;
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
        public bool onFocusSelectAll { get; set; } = true;
        public bool resetOnDeActivation { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool isFocused => m_Focused;
        public int selectionStringAnchorPosition { get; set; }
        public int selectionStringFocusPosition { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        /// <summary>
        /// Focus is taken at once and onSelect fires here; TMP_InputField defers activation to its
        /// next LateUpdate.
        /// </summary>
        public void ActivateInputField() { if (m_Focused) return; m_Focused = true; onSelect.Invoke(m_Text); }
        public void DeactivateInputField(bool clearSelection = false) { if (!m_Focused) return; m_Focused = false; onEndEdit.Invoke(m_Text); onDeselect.Invoke(m_Text); }
        protected void UpdateLabel() { if (textComponent != null) textComponent.text = m_Text; }
        /// <summary>
        /// Every key is ignored and editing continues; TMP_InputField applies the key to its text.
        /// </summary>
        protected EditState KeyPressed(Event evt) => EditState.Continue;
        protected virtual void LateUpdate() { }
        public virtual void OnPointerClick(PointerEventData eventData) { }
    }

    public class TMP_Dropdown : Selectable { }
}
