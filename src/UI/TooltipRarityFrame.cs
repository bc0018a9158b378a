using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>
/// A thin rounded outline for tooltips, tinted with the tier colour at the header
/// and fading to the body colour below it. Radius and fade scale with the font size.
/// </summary>
internal sealed class TooltipRarityFrame : MaskableGraphic
{
    private Color header, body = new(0.36f, 0.32f, 0.24f, 0.85f);
    private float boundary, radius, fade;

    public void Configure(Color tint, float headerBottom, float font)
    {
        header = tint; header.a = 0.9f;
        boundary = headerBottom;
        // With a 20 font size, radius is 5.6 and fade is 11, so the blend spans from 11 above to
        // 11 below the header boundary.
        radius = font * 0.28f;
        fade = font * 0.55f;
        raycastTarget = false;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        var r = rectTransform.rect;
        // The radius is capped at half the shorter side so opposite corners never cross.
        float radius = Mathf.Min(this.radius, Mathf.Min(r.width, r.height) * 0.5f);
        // 1.15 is the stroke width. A radius no larger than that leaves no inner edge, and nothing
        // is drawn.
        if (radius <= 1.15f) return;
        // Outer ring then just inside it, tinted by distance from the top edge so the
        // header colour blends into the body colour around the header boundary.
        for (int c = 0; c < 4; c++)
        {
            float centreX = c < 2 ? r.xMax - radius : r.xMin + radius;
            float centreY = c is 0 or 3 ? r.yMax - radius : r.yMin + radius;
            for (int i = 0; i <= 8; i++)
            {
                // Corners run top-right, bottom-right, bottom-left, top-left. Each corner sweeps
                // 90° clockwise in 8 steps.
                float angle = (90 - c * 90 - i * 90f / 8) * Mathf.Deg2Rad;
                var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var outer = new Vector2(centreX, centreY) + direction * radius;
                var inner = new Vector2(centreX, centreY) + direction * (radius - 1.15f);
                float fromTop = r.yMax - outer.y;
                // t is 0 at fade above the boundary and 1 at fade below it; SmoothStep eases the
                // blend between.
                var tint = Color.Lerp(header, body, Mathf.SmoothStep(0, 1, (fromTop - boundary + fade) / (fade * 2)));
                vh.AddVert(outer, tint, Vector2.zero);
                vh.AddVert(inner, tint, Vector2.zero);
            }
        }
        // 4 corners of 9 pairs give 36 outer/inner pairs. The modulo joins the last pair back to
        // the first, closing the ring.
        const int steps = 36;
        for (int i = 0; i < steps; i++)
        {
            int a = i * 2, b = (i + 1) % steps * 2;
            vh.AddTriangle(a, b, a + 1);
            vh.AddTriangle(a + 1, b, b + 1);
        }
    }
}
