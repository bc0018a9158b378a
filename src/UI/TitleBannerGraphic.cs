/*
 * Builds a banner-shaped mesh by scaling a fixed outline onto the rect and joining its points with
 * a fixed triangle list. Colour comes from the graphic's colour, and the texture from the assigned
 * sprite or plain white.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>
/// Banner-shaped graphic: the contour is given in pixels of the 2048-wide
/// artwork and mapped onto the rect, with matching UVs.
/// </summary>
internal sealed class TitleBannerGraphic : MaskableGraphic
{
    /// <summary>
    /// Points are in artwork pixels with y growing downward; indices run 0 to 21.
    /// </summary>
    public static readonly Vector2[] Contour =
    {
        new(5, 339), new(15, 334), new(113, 218), new(129, 231), new(207, 233),
        new(221, 220), new(1818, 220), new(1835, 233), new(1917, 233), new(1932, 218),
        new(2034, 333), new(2043, 339), new(2030, 345), new(1932, 461), new(1918, 448),
        new(1835, 448), new(1820, 461), new(220, 461), new(208, 448), new(130, 448),
        new(114, 461), new(18, 346),
    };
    /// <summary>
    /// Index triples into Contour, mostly fanning out from point 21.
    /// </summary>
    public static readonly int[] Triangles =
    {
        21, 0, 1, 21, 1, 2, 21, 2, 3, 21, 3, 4, 4, 5, 6, 21, 4, 6, 21, 6, 7, 21, 7, 8,
        8, 9, 10, 21, 8, 10, 21, 10, 11, 21, 11, 12, 12, 13, 14, 21, 12, 14, 21, 14, 15,
        21, 15, 16, 16, 17, 18, 21, 16, 18, 21, 18, 19, 19, 20, 21,
    };
    private Sprite artwork;

    public override Texture mainTexture
        => artwork != null ? artwork.texture : Texture2D.whiteTexture;

    public void SetArtwork(Sprite sprite)
    {
        artwork = sprite;
        // Marks layout, vertices and material dirty, so the new texture is used on the next
        // rebuild.
        SetAllDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        var r = rectTransform.rect;
        void Add(Vector2 p)
        {
            var v = UIVertex.simpleVert;
            v.color = color;
            // Only the band from y 218 to 461 fills the rect height: y 461 lands on yMin, 218 on
            // yMax, and 339 about halfway.
            v.position = new Vector3(
                r.xMin + p.x / 2048f * r.width,
                r.yMin + (461 - p.y) / 243f * r.height, 0);
            // UVs cover the whole 2048 by 684 image, with v flipped.
            v.uv0 = new Vector2(p.x / 2048f, 1 - p.y / 684f);
            vh.AddVert(v);
        }
        foreach (var p in Contour) Add(p);
        for (int i = 0; i < Triangles.Length; i += 3)
            vh.AddTriangle(Triangles[i], Triangles[i + 1], Triangles[i + 2]);
    }
}
