/*
 * Draws two sets of feather quads from a fixed table of anchors. While Sync reports a rising fill,
 * feathers just ahead of the edge grow in, fading with distance. Shed turns the feathers that a
 * drop uncovered into flight records, capped at 64. OnPopulateMesh animates these records each
 * frame and removes them once their life ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI;

/// <summary>The feathers at the mantle's edge: while the fill rises, the feathers just ahead of
/// the edge grow in; when a hit uncovers them, they take off, drift, turn and fade out.</summary>
public sealed class RavenVeilFeathers : RavenVeilGraphic
{
	// Per feather: share along the bar, side offset, length, tilt.
	private static readonly Vector4[] anchors = {
		new Vector4(0.000f, -11, 54, -0.34f),
		new Vector4(0.074f,   8, 66,  0.22f),
		new Vector4(0.170f,  -4, 85,  0.48f),
		new Vector4(0.245f,  14, 58,  0.28f),
		new Vector4(0.337f, -12, 72,  0.45f),
		new Vector4(0.460f,   7, 88,  0.18f),
		new Vector4(0.542f,  -8, 63, -0.16f),
		new Vector4(0.650f,  11, 78,  0.31f),
		new Vector4(0.740f,  -9, 61,  0.42f),
		new Vector4(0.826f,   4, 73,  0.23f),
		new Vector4(0.938f,  -5, 57,  0.36f),
	};

	/// <summary>Feathers in flight after a hit.</summary>
	private readonly List<Loose> loose = new List<Loose>(64);

	protected override string ArtKey => "ravens-veil-feather";

	/// <summary>
	/// Drops every feather in flight and stops growing in.
	/// </summary>
	public void ClearFlight() { loose.Clear(); Growing = false; }

	/// <summary>True while the fill rises: feathers just ahead of the edge are drawn growing in.</summary>
	public bool Growing;

	/// <summary>The anchor's tilt with a slight sway.</summary>
	private static float Angle(int id, float t)
	{
		return anchors[id].w + Mathf.Sin(t * 1.55f + id * 2.39f) * 0.026f;
	}

	/// <summary>The root point of a feather along the bar at its anchor's share.</summary>
	private static float RootY(Vector4 f, float extent)
	{
		// The anchor's share converted to art y, moved by the feather's length less 3, and by 15
		// less per unit of extent.
		return 420f * (1 - f.x) + f.z - 3 - extent * 15f;
	}

	public void Shed(float before, float after)
	{
		float time = Time.unscaledTime;
		for (int i = 0; i < anchors.Length; i++)
		{
			Vector4 f = anchors[i];
			// Opacity measures how far the old fill passed the anchor, reaching full 22 art units
			// past it: before 0.5 and an anchor at 0.46 give 0.04 × 420 / 22 ≈ 0.76. Only visible
			// anchors from after up to before take off.
			float opacity = Mathf.Clamp01((before - f.x) * 420f / 22f);
			if (opacity <= 0 || f.x < after) continue;
			if (loose.Count == 64) loose.RemoveAt(0);             // a flourish capped, not a fountain
			// The sign of the side offset sets the direction of both drift and spin.
			float side = Mathf.Sign(f.y);
			loose.Add(new Loose
			{
				anchor = f,
				y = RootY(f, opacity),
				angle = Angle(i, time),
				opacity = opacity,
				born = time,
				life = UnityEngine.Random.Range(0.7f, 1.02f),
				dx = side * UnityEngine.Random.Range(22f, 78f),
				dy = -UnityEngine.Random.Range(45f, 85f),
				spin = side * UnityEngine.Random.Range(0.8f, 2.8f),
				sway = UnityEngine.Random.Range(0f, 4f),
			});
		}
	}

	/// <summary>One feather quad at an art point, turned by 'angle' about its root end.</summary>
	private void Feather(UnityEngine.UI.VertexHelper vh, Vector4 f, float x, float y, float angle, float alpha, float width)
	{
		float s = Mathf.Sin(angle), c = Mathf.Cos(angle);
		var ink = new Color(1, 1, 1, Mathf.Clamp01(alpha));

		void Corner(float u, float v)
		{
			// The quad is built around the root point: along spans 36 units times width, mirrored
			// by side, and across runs the feather's length, both turned by angle.
			float along = (u - 0.5f) * 36f * Mathf.Sign(f.y) * width;
			float across = -v * f.z;
			vh.AddVert(Position(x + c * along - s * across, y + s * along + c * across), ink,
				new Vector2(u, v));
		}

		int i = vh.currentVertCount;
		Corner(0, 0); Corner(0, 1); Corner(1, 1); Corner(1, 0);
		vh.AddTriangle(i, i + 1, i + 2);
		vh.AddTriangle(i, i + 2, i + 3);
	}

	protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
	{
		vh.Clear();
		if (!Ready) return;

		float time = Time.unscaledTime;

		// Growing in: the feathers within a short reach ahead of the rising edge.
		if (Growing)
			for (int i = 0; i < anchors.Length; i++)
			{
				Vector4 f = anchors[i];
				float ahead = f.x - Fill;
				// Only anchors up to 0.105 ahead of the fill grow, and t runs from 0 at the edge
				// to 1 at that reach. Fill 0.40 and an anchor at 0.46 give t ≈ 0.57 and alpha ≈
				// 0.35.
				if (ahead <= 0 || ahead > 0.105f) continue;
				float t = ahead / 0.105f;
				float side = Mathf.Sign(f.y);
				Feather(vh, f,
					f.y + side * (55f * t + 9f * Mathf.Sin(t * Mathf.PI)),
					RootY(f, 0) - 54f * t,
					Angle(i, time) + side * t * 0.85f,
					(1 - t) * 0.82f, 0.8f + 0.2f * Mathf.Cos(t * 5f));
			}

		// In flight: each feather lives out its own span and is then dropped.
		for (int i = 0; i < loose.Count;)
		{
			var l = loose[i];
			// Motion along art y starts at a negative speed that the 90·dt² term reverses during
			// the flight; alpha falls as 1 − t², and width flutters between 0.42 and 1.
			float dt = time - l.born;
			float t = dt / l.life;
			// Removes expired feathers in place without advancing i, so the next feather is not
			// skipped.
			if (t >= 1) { loose.RemoveAt(i); continue; }

			// Carried along and down, with one soft wander riding it.
			Feather(vh, l.anchor,
				l.anchor.y + l.dx * dt + 8f * Mathf.Sin(4f * t + l.sway) * t,
				l.y + l.dy * dt + 90f * dt * dt,
				l.angle + l.spin * t,
				l.opacity * (1 - t * t),
				0.42f + 0.58f * Mathf.Abs(Mathf.Cos(t * 4f)));
			i++;
		}
	}

	/// <summary>
	/// Flight state of one shed feather: its anchor, start y, angle and opacity, birth time, life
	/// in seconds, drift speeds, spin rate and wander phase.
	/// </summary>
	private struct Loose
	{
		public Vector4 anchor;
		public float y;
		public float angle;
		public float opacity;
		public float born;
		public float life;
		public float dx;
		public float dy;
		public float spin;
		public float sway;
	}
}
