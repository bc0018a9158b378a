/*
 * Picks one of four glow material sets from a position hash on Awake. Each LateUpdate mirrors the
 * Source renderer's visibility onto Glow and pulses the glow colour's alpha through a property
 * block, so the shared materials stay unchanged.
 */
using UnityEngine;

namespace PassiveTree
{
	public sealed class BlueRockOverlay : MonoBehaviour
	{
		public MeshRenderer Source;
		public MeshRenderer Glow;
		public Material[] Pattern0;
		public Material[] Pattern1;
		public Material[] Pattern2;
		public Material[] Pattern3;
		private MaterialPropertyBlock block;
		private float phase;

		private void Awake()
		{
			int x = Mathf.RoundToInt(transform.position.x * 5f);
			int z = Mathf.RoundToInt(transform.position.z * 5f);
			Material[] pick;
			switch (unchecked((uint)(x * 83492791 ^ z * 297121507)) % 4u)
			{
				case 0: pick = Pattern0; break;
				case 1: pick = Pattern1; break;
				case 2: pick = Pattern2; break;
				default: pick = Pattern3; break;
			}
			if (Glow != null && pick != null)
			{
				Glow.sharedMaterials = pick;
			}
			// A phase from position keeps neighbouring rocks out of step: x=10, z=5 gives 2.25.
			// Negative positions give a negative phase.
			phase = (x * 0.17f + z * 0.11f) % 6.283f;
			block = new MaterialPropertyBlock();
		}

		private void LateUpdate()
		{
			if (Source == null || Glow == null)
			{
				return;
			}
			// Glow hides whenever Source is disabled or inactive in the hierarchy.
			Glow.enabled = Source.enabled && Source.gameObject.activeInHierarchy;
			if (!Glow.enabled)
			{
				return;
			}
			// Alpha swings between 0.34 and 0.90, with one cycle about every 3.5 seconds (2π/1.8).
			float pulse = 0.62f + 0.28f * Mathf.Sin(Time.time * 1.8f + phase);
			Glow.GetPropertyBlock(block);
			block.SetColor("_Color", new Color(0.55f, 0.92f, 1f, pulse));
			Glow.SetPropertyBlock(block);
		}
	}
}
