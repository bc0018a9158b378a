/*
 * Draws the mantle as a row of columns, each running from art y 420 to a point on a wavy edge at
 * the fill. The edge is a chain of quadratic curves whose wave and flutter scale with the distance
 * from empty or full. The texture sways slightly with time, and nothing is drawn at zero fill or
 * without art.
 */
using UnityEngine;

namespace PassiveTree.UI;

/// <summary>Raven's Veil: the mantle artwork drawn across the bar up to a wavy edge at the fill.
/// It follows the live rect.</summary>
public sealed class RavenVeilMantle : RavenVeilGraphic
{
	protected override string ArtKey => "ravens-veil-mantle";

	/// <summary>One column of the mantle, from the far end of the art to the edge point, joined to
	/// the column before it.</summary>
	private void Column(UnityEngine.UI.VertexHelper vh, Vector2 edge, float t)
	{
		// Points are clamped into the art box, so edge ends at ±23 and a rim below 0 land on its
		// border.
		float x = Mathf.Clamp(edge.x, -22f, 22f);
		float y = Mathf.Clamp(edge.y, 0f, 420f);
		// span is the share of the texture used across, taken from its aspect and capped at 1; u
		// centres on 0.53 and sways over time.
		float span = Mathf.Min(1f, mainTexture.height * 53f / (444f * mainTexture.width));
		float u = (1 - span) * 0.53f + span * (x + 26f - Mathf.Sin(t * 1.2f) * 0.62f) / 53f;
		int i = vh.currentVertCount;
		vh.AddVert(Position(x, 420f), Color.white, new Vector2(u, 0.027027028f));
		vh.AddVert(Position(x, y), Color.white, new Vector2(u, 1f - (y + 12f) / 444f));
		// Each column after the first joins the previous one with two triangles, making a quad
		// between their far and edge vertices.
		if (i >= 2)
		{
			vh.AddTriangle(i - 2, i - 1, i + 1);
			vh.AddTriangle(i - 2, i + 1, i);
		}
	}

	private void Curve(UnityEngine.UI.VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, float time)
	{
		const int steps = 8;
		// Starts at step 1 because the curve's start point was already emitted as the previous
		// column.
		for (int i = 1; i <= steps; i++)
		{
			float u = i / (float)steps;
			float inv = 1f - u;
			Column(vh, inv * inv * a + 2f * u * inv * b + u * u * c, time);
		}
	}

	protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
	{
		vh.Clear();
		if (Fill <= 0f || !Ready) return;

		float time = Time.unscaledTime;

		// The edge's wave and flutter shrink to nothing near an empty or a full bar.
		float amount = Mathf.Min(1f,
			Mathf.Min(Fill, 1f - Fill) * 18f);
		// Fill 0.5 gives amount 1, Fill 0.02 gives 0.36, and a full bar gives 0; at Fill 1 the rim
		// is -8, which Column clamps to 0, so the mantle reaches the right end.
		float rim = 420f * (1 - Fill) - 8f * (1 - amount) * Fill;
		float flutter = Mathf.Sin(time * 1.6f) * 1.2f * amount;
		var p0 = new Vector2(-23, rim + 4 * amount);
		var c0 = new Vector2(-3, rim - 7 * amount + flutter);
		var c1 = new Vector2(0, rim + 2 * amount);
		var p1 = new Vector2(17, rim - 10 * amount - flutter);

		// The edge as a chain of quadratic curves, sampled column by column.
		Column(vh, p0, time);
		Curve(vh, p0, new Vector2(-12, rim + 2 * amount), c0, time);
		Curve(vh, c0, new Vector2(-5, rim - amount), c1, time);
		Curve(vh, c1, new Vector2(10, rim - 2 * amount), p1, time);
		Curve(vh, p1, new Vector2(15, rim - 3 * amount), new Vector2(23, rim - 5 * amount), time);
	}
}
