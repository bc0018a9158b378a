namespace PassiveTree;

using HarmonyLib;
using UnityEngine;

/// Ray-cast helpers that ignore triggers and rigid bodies.
public static class Floor
{
	static int mask;

	/// <summary>
	/// 0 marks the mask as not yet built; it is built on first use because layer names need the
	/// engine loaded.
	/// </summary>
	static int Mask => mask == 0
		? mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain")
		: mask;

	/// The height of the solid surface overhead within `height` metres, or `null`.
	public static float? Roof(Vector3 at, float height)
	{
		// Raised 0.3 m so a ray starting at floor level does not begin inside the floor's own
		// collider.
		var raised = at + Vector3.up * 0.3f;
		return Physics.Raycast(raised, Vector3.up, out var hit, height, Mask,
			QueryTriggerInteraction.Ignore)
			? hit.point.y : null;
	}

	/// `at` dropped onto the nearest solid surface below -- or roof-clamped first.
	public static Vector3 Under(Vector3 at, float lift, float depth)
	{
		var start = at.y + lift;

		// Found overhead: start just under it rather than on top of it.
		var roof = Roof(at, lift);

		// With nothing overhead, start above the terrain when the terrain is higher.
		if (roof != null)
			start = Mathf.Max(at.y, roof.Value - 0.2f);
		else if (ZoneSystem.instance != null &&
			ZoneSystem.instance.GetGroundHeight(at, out float ground) &&
			ground > start)
			start = ground + lift;

		// The cast length reaches from the start down to `depth` below `at`, whatever start was
		// chosen.
		var hits = Physics.RaycastAll(new Vector3(at.x, start, at.z), Vector3.down,
			start - at.y + depth, Mask, QueryTriggerInteraction.Ignore);

		// Nearest surface at or below `at`; failing that, the nearest above it.
		float atOrBelow = float.MinValue, above = float.MaxValue;
		bool belowFound = false, aboveFound = false;
		foreach (var hit in hits)
		{
			// Loose physics objects are skipped so items are never placed on top of something that
			// can move.
			if (hit.collider == null || hit.collider.attachedRigidbody != null) continue;
			// Surfaces up to 0.5 m above `at` still count as underfoot, which allows small steps.
			if (hit.point.y <= at.y + 0.5f)
			{
				if (hit.point.y > atOrBelow) { atOrBelow = hit.point.y; belowFound = true; }
			}
			else if (hit.point.y < above)
			{
				above = hit.point.y;
				aboveFound = true;
			}
		}

		// When nothing lies below, the lowest surface above is used; with no hits at all `at` is
		// returned unchanged.
		if (!belowFound && aboveFound) { atOrBelow = above; belowFound = true; }
		return belowFound ? new Vector3(at.x, atOrBelow, at.z) : at;
	}

	/// Whether anything solid lies within `depth` below `at`, and at what height.
	public static bool Below(Vector3 at, float depth, out float y)
	{
		y = float.MinValue;
		bool any = false;
		// Reuses a fixed 16-slot buffer, so hits beyond 16 are dropped and calls must not overlap.
		var n = Physics.RaycastNonAlloc(
			at + Vector3.up * 0.3f, Vector3.down, below, depth + 0.3f, Mask,
			QueryTriggerInteraction.Ignore);
		for (int i = 0; i < n; i++)
		{
			var hit = below[i];
			if (hit.collider == null || hit.collider.attachedRigidbody != null ||
				hit.point.y > at.y + 0.3f) continue;
			if (hit.point.y > y) { y = hit.point.y; any = true; }
		}
		return any;
	}

	/// The open air overhead: `at` lifted up to `height`, but no higher than just under the solid overhead.
	public static Vector3 Sky(Vector3 at, float height)
	{
		var roof = Roof(at, height);
		// Under a roof the point is at least 0.5 m above `at`, even if the roof is lower than
		// that.
		return roof == null ? at + Vector3.up * height
			: new Vector3(at.x, Mathf.Max(at.y + 0.5f, roof.Value - 0.3f), at.z);
	}

	static readonly RaycastHit[] below = new RaycastHit[16];
}
