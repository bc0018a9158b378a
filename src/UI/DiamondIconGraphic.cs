using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI;

// The skin sprites sit with their corners at the square's edge, so an 8-vertex octagon leaves
// four corners of empty space no matter how much it is shrunk - this one keeps only the 4 diamond cuts.
public sealed class DiamondIconGraphic : Image
{
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Nothing is drawn without a sprite.
        vh.Clear();
        if (sprite == null) return;
        var r = GetPixelAdjustedRect();
        var inner = UnityEngine.Sprites.DataUtility.GetOuterUV(sprite);
        var c = r.center;
        var ic = new Vector2((inner.x + inner.z) * 0.5f, (inner.y + inner.w) * 0.5f);
        // Sprites painted as a diamond use the full half-size; others get a little padding.
        float pad = UiKit.IsDiamondPainted(sprite) ? 0.5f : 0.45f;
        float hw = (inner.z - inner.x) * pad, hh = (inner.w - inner.y) * pad;
        // Vertex 0 is the centre; vertices 1 to 4 are the top, right, bottom and left tips, placed
        // on the rect edges.
        vh.AddVert(new Vector3(c.x, c.y),      color, new Vector4(ic.x, ic.y, 0, 0));
        vh.AddVert(new Vector3(c.x, r.yMax),   color, new Vector4(ic.x, ic.y + hh, 0, 0));
        vh.AddVert(new Vector3(r.xMax, c.y),   color, new Vector4(ic.x + hw, ic.y, 0, 0));
        vh.AddVert(new Vector3(c.x, r.yMin),   color, new Vector4(ic.x, ic.y - hh, 0, 0));
        vh.AddVert(new Vector3(r.xMin, c.y),   color, new Vector4(ic.x - hw, ic.y, 0, 0));
        // A fan around the centre; the last triangle wraps from vertex 4 back to 1.
        for (int k = 1; k <= 4; k++) vh.AddTriangle(0, k, k == 4 ? 1 : k + 1);
    }
}
