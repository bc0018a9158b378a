using UnityEngine;

namespace PassiveTree
{
	// Discus-style flight spin for a thrown shield, with a soft core trail and a bright glint
	// riding the rim. Spinning and trails stop once the shield hits something or is held still.
	// Own component — no shared-component surgery.
	public sealed partial class ShieldFlightFx : MonoBehaviour
	{
		private const float SpinDegPerSec = 1080f;

		private Projectile p;
		private Transform model;
		private Quaternion baseRot;
		private Vector3 basePos;
		private float angle;
		private float spin = 1080f; // deg/s
		private Transform rimPoint;
		private bool wheel;
		private float rimRadius;

		// Wheel flight: "spinning like a wheel", rolling about the model's local right axis.
		// A core trail and a rim glint trail are spawned here as well.
		public static void AttachWheel(Projectile p, GameObject model, float degPerSec)
		{
			// Only one instance per projectile; a second Attach or AttachWheel call is ignored.
			if (p == null || model == null || p.GetComponent<ShieldFlightFx>() != null) return;
			ShieldFlightFx fx = p.gameObject.AddComponent<ShieldFlightFx>();
			fx.p = p;
			fx.model = model.transform;
			fx.wheel = true;
			// A zero or negative rate falls back to the 1080 deg/s default.
			fx.spin = degPerSec > 0f ? degPerSec : SpinDegPerSec;
			EdgeOn(fx.model);
			fx.baseRot = fx.model.localRotation;
			fx.basePos = fx.model.localPosition;
			// rim radius: half the model's rotated extent along Z
			float r = 0.35f;
			Bounds wb;
			if (MeshExtent(model.transform, out wb))
				r = Mathf.Clamp(Mathf.Abs((fx.baseRot * wb.size).z) * 0.5f, 0.2f, 0.9f);
			fx.rimRadius = r;
			Material soft = BondFx.SoftMaterial;
			if (soft != null)
			{
				fx.core = ShieldFlightFx.Trail(p.transform, soft, r * 1.2f, 0.28f,
					new Color(1f, 0.93f, 0.75f, 0.28f));
				// one more hint-glint following the rim, for at-a-glance visibility
				fx.rimPoint = new GameObject("PT_WheelTip").transform;
				fx.rimPoint.SetParent(p.transform, false);
				fx.rim = ShieldFlightFx.Trail(fx.rimPoint, SkillArcFx.SolidShared ?? soft, 0.1f, 0.3f,
					new Color(0.97f, 0.96f, 0.92f, 0.9f));
				fx.body = Solid(p.transform, r);
			}
		}

		public static void Attach(Projectile p, GameObject model)
		{
			if (p == null || model == null || p.GetComponent<ShieldFlightFx>() != null) return;
			ShieldFlightFx fx = p.gameObject.AddComponent<ShieldFlightFx>();
			fx.p = p;
			fx.model = model.transform;
			float rimR = 0.35f;
			Bounds b;
			if (MeshExtent(model.transform, out b))
			{
				// Lay the model flat: rotate its thinnest axis onto up and re-centre it on the
				// projectile, then take the rim radius from the larger of the other two extents.
				Vector3 ext = b.size;
				// Index of the smallest extent (0 = x, 1 = y, 2 = z); ties go to the lower axis.
				int thin = ext.x <= ext.y && ext.x <= ext.z ? 0 : (ext.y <= ext.z ? 1 : 2);
				Vector3 normal = Vector3.zero;
				normal[thin] = 1f;
				fx.model.localRotation = Quaternion.FromToRotation(normal, Vector3.up);
				// Offset by the rotated bounds centre so the spin axis passes through the mesh
				// middle, not the model pivot.
				fx.model.localPosition = -(fx.model.localRotation * b.center);
				// The two axes other than the thin one span the face; e.g. extents (0.1, 1.2, 0.9)
				// give rimR = 0.6.
				float a = ext[(thin + 1) % 3];
				float c = ext[(thin + 2) % 3];
				rimR = Mathf.Clamp(Mathf.Max(a, c) * 0.5f, 0.2f, 0.8f);
			}
			fx.baseRot = fx.model.localRotation;
			Material soft = BondFx.SoftMaterial;
			if (soft != null)
			{
				fx.core = ShieldFlightFx.Trail(p.transform, soft, rimR * 1.6f, 0.32f,
					new Color(1f, 0.93f, 0.75f, 0.32f));
				// a bright glint tip riding the rim, spinning with the face — reads the spin
				// itself (the whole sheet is nearly symmetric, so the model has no visible lean)
				fx.rimPoint = new GameObject("PT_ShieldRim").transform;
				fx.rimPoint.SetParent(p.transform, false);
				fx.rim = ShieldFlightFx.Trail(fx.rimPoint, SkillArcFx.SolidShared ?? soft, 0.1f, 0.3f,
					new Color(0.97f, 0.96f, 0.92f, 0.9f));
				fx.body = Solid(p.transform, rimR);
				// rimRadius is set only with the trails; without the soft material it stays zero
				// and no rim point exists.
				fx.rimRadius = rimR;
			}
		}

		private static TrailRenderer Trail(Transform on, Material mat, float width,
			float time, Color c)
		{
			GameObject go = new GameObject("PT_ShieldTrail");
			go.transform.SetParent(on, false);
			TrailRenderer tr = go.AddComponent<TrailRenderer>();
			tr.sharedMaterial = mat;
			tr.time = time;
			tr.minVertexDistance = 0.08f;
			tr.alignment = LineAlignment.View;
			tr.widthCurve = new AnimationCurve(new Keyframe(0f, width), new Keyframe(1f, 0f));
			Gradient g = new Gradient();
			g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
				new[] { new GradientAlphaKey(c.a, 0f), new GradientAlphaKey(0f, 1f) });
			tr.colorGradient = g;
			tr.numCapVertices = 2;
			tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			tr.receiveShadows = false;
			return tr;
		}

		private void LateUpdate()
		{
			if (p == null || model == null) return;
			bool held = !p.m_didHit && !Still; // trails stop once it slams anything or is held still
			// Spin at a constant rate until the projectile hits something; one whirl cue per full
			// revolution of a wheel.
			if (held)
			{
				float before = angle;
				angle = Mathf.Repeat(angle + spin * Time.deltaTime, 360f);
				if (wheel && angle < before) WaveFx.Local(WaveFx.Cue.Whirl, p.transform.position, default, 1f);
			}
			if (wheel)
			{
				// roll about the model's local right axis, carrying the rim glint with it
				Quaternion d = Quaternion.AngleAxis(angle, Vector3.right);
				model.localRotation = d * baseRot;
				// The offset is rotated too, so an off-centre model circles the axis instead of
				// wobbling.
				model.localPosition = d * basePos;
				if (rimPoint != null) rimPoint.localPosition = d * (Vector3.forward * rimRadius);
			}
			else
			{
				model.localRotation = Quaternion.AngleAxis(angle, Vector3.up) * baseRot;
			}
			if (!wheel && rimPoint != null)
			{
				float rad = angle * Mathf.Deg2Rad;
				rimPoint.localPosition = new Vector3(Mathf.Cos(rad), 0f, Mathf.Sin(rad)) * rimRadius;
			}
			// Turning emission off lets existing trail segments fade out rather than vanishing at
			// once.
			if (core != null) core.emitting = held;
			if (rim != null) rim.emitting = held;
			if (body != null) body.emitting = held;
		}

		// Local-space AABB of the model, transformed into ROOT's local space, corners
		// encapsulated — the corner set over-bounds for our rotations.
		private static bool MeshExtent(Transform root, out Bounds box)
		{
			Bounds acc = new Bounds(); bool any = false;
			void Add(Transform t, Bounds g)
			{
				// Bit 0, 1 and 2 of c pick min or max on x, y and z, walking all eight box
				// corners.
				for (int c = 0; c < 8; c++)
				{
					Vector3 cn = new Vector3((c & 1) == 0 ? g.min.x : g.max.x,
						(c & 2) == 0 ? g.min.y : g.max.y,
						(c & 4) == 0 ? g.min.z : g.max.z);
					// With no parent, the root's parent space is world space, so the corner is
					// left in world coordinates.
					Vector3 pt = root.parent != null ? root.parent.InverseTransformPoint(t.TransformPoint(cn))
						: t.TransformPoint(cn);
					// Undo the root's own local rotation and offset, so the box is in the model's
					// unrotated frame; callers then apply baseRot themselves.
					pt = Quaternion.Inverse(root.localRotation) * (pt - root.localPosition);
					if (!any) { acc = new Bounds(pt, Vector3.zero); any = true; }
					else acc.Encapsulate(pt);
				}
			}
			foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
				if (mf.sharedMesh != null) Add(mf.transform, mf.sharedMesh.bounds);
			foreach (SkinnedMeshRenderer sm in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
				Add(sm.transform, sm.localBounds);
			box = acc;
			// False when no mesh or skinned renderer was found; callers then keep their 0.35
			// fallback radius.
			return any;
		}
	}
}
