using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Reads a texture's pixels (through a render texture, as game textures are not readable),
    /// recolours single pixels toward a tint, and builds the new texture from the pixels.
    /// </summary>
    public static class TextureRecolor
    {
        /// <summary>The texture's pixels, row by row from the bottom; null when it can't be read.</summary>
        public static Color32[] Pixels(Texture source, out int w, out int h)
        {
            w = 0;
            h = 0;
            if (source == null) return null;
            RenderTexture temp = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                int tw = Mathf.Max(1, source.width), th = Mathf.Max(1, source.height);
                temp = RenderTexture.GetTemporary(tw, th, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, temp);
                RenderTexture.active = temp;
                var tex = new Texture2D(tw, th, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, tw, th), 0, 0);
                Color32[] pixels = tex.GetPixels32();
                Object.Destroy(tex);
                if (pixels == null || pixels.Length != tw * th) return null;
                w = tw;
                h = th;
                return pixels;
            }
            catch { return null; }
            finally
            {
                RenderTexture.active = previous;
                if (temp != null) RenderTexture.ReleaseTemporary(temp);
            }
        }

        /// <summary>
        /// The pixel in the tint's colour at the pixel's own brightness (its brightest channel);
        /// alpha is kept.
        /// </summary>
        public static Color32 Glow(Color32 px, Color tint)
        {
            float v = Mathf.Max(px.r, Mathf.Max(px.g, px.b)) / 255f;
            return new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(tint.r * v * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(tint.g * v * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(tint.b * v * 255f), 0, 255),
                px.a);
        }

        /// <summary>A new texture of the given pixels, with the source's wrap and filter modes.</summary>
        public static Texture2D Make(Texture source, Color32[] pixels, int w, int h, string name)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name };
            if (source != null)
            {
                tex.wrapMode = source.wrapMode;
                tex.filterMode = source.filterMode;
            }
            tex.SetPixels32(pixels);
            tex.Apply(true, false);
            return tex;
        }
    }
}
