// Stand-in for the Unity engine: Texture, Texture2D, RenderTexture, Sprite, ImageConversion (bytes kept, no decoding).
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteAlignment { Center, TopLeft, TopCenter, TopRight, LeftCenter, RightCenter, BottomLeft, BottomCenter, BottomRight, Custom }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, RGB565 = 4, Default = 7, ARGBFloat = 11, DefaultHDR = 9, RGHalf = 13, RFloat = 14, R8 = 16, RGB111110Float = 22 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        /// <summary>
        /// Fixed at 1; Unity reports the real mip count.
        /// </summary>
        public int mipmapCount => 1;
        public static ulong currentTextureMemory => 0;
        public static ulong desiredTextureMemory => 0;
        public static ulong targetTextureMemory => 0;
        public Vector2 texelSize => new Vector2(width == 0 ? 0 : 1f / width, height == 0 ? 0 : 1f / height);
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
    }

    public class Texture2D : Texture
    {
        internal byte[] m_bytes;
        Color32[] m_pixels;
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        public bool isReadable => true;
        public bool streamingMipmaps => false;
        public int requestedMipmapLevel { get; set; }
        public int desiredMipmapLevel => 0;
        public int loadedMipmapLevel => 0;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Resize(width, height); format = textureFormat; }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, true, linear) { }
        public static Texture2D whiteTexture => Fill(Color.white);
        public static Texture2D blackTexture => Fill(Color.black);
        static Texture2D Fill(Color c) { var t = new Texture2D(4, 4); for (int i = 0; i < 16; i++) t.m_pixels[i] = c; return t; }

        public bool Reinitialize(int width, int height) { Resize(width, height); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; return Reinitialize(width, height); }
        public bool Resize(int width, int height) { base.width = Math.Max(0, width); base.height = Math.Max(0, height); m_pixels = new Color32[base.width * base.height]; return true; }
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; return Resize(width, height); }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, ignoring wrapMode; Unity repeats them
        /// when the wrap mode is Repeat.
        /// </summary>
        int Idx(int x, int y) => width == 0 || height == 0 ? -1 : Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
        public Color GetPixel(int x, int y) { int i = Idx(x, y); return i < 0 ? Color.clear : (Color)m_pixels[i]; }
        /// <summary>
        /// Point-samples one texel with no interpolation, unlike Unity.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        public Color[] GetPixels() { var r = new Color[m_pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_pixels[i]; return r; }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < colors.Length && i < m_pixels.Length; i++) m_pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < m_pixels.Length; i++) m_pixels[i] = colors[i]; }
        /// <summary>
        /// No-op here, like its overloads: nothing is uploaded and makeNoLongerReadable is ignored.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// Copies nothing, unlike Unity, which reads the active render target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data);
        public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);
        public void LoadRawTextureData(byte[] data) { m_bytes = data; }
        /// <summary>
        /// Returns the last loaded bytes, else zeros at 4 bytes per pixel, so SetPixels changes
        /// never show here.
        /// </summary>
        public byte[] GetRawTextureData() => m_bytes ?? new byte[m_pixels.Length * 4];
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
        public void Compress(bool highQuality) { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Nothing is decoded: PNG data gives its header's width and height, other non-empty
            // data 8x8, pixels stay clear, the result is true and markNonReadable is ignored.
            if (tex == null || data == null || data.Length == 0) return false;
            int w = 8, h = 8;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
            {
                w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            }
            tex.Resize(w, h);
            tex.m_bytes = data;
            return true;
        }
        /// <summary>
        /// Returns the loaded bytes or a bare PNG signature instead of encoding pixels; the JPG
        /// overloads return the same.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.m_bytes ?? new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 };
        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToPNG(tex);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => EncodeToPNG(tex);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
        /// <summary>
        /// A new texture per call with no pooling, unlike Unity, and ReleaseTemporary does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// Centred on the origin whatever the pivot; Unity offsets bounds by the pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border);
    }
}
