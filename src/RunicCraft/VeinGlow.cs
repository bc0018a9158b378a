/*
 * Pulses the emission of every child renderer except those named from "crystal". Each frame it
 * writes one white colour, scaled by Max and a smoothed cosine of time plus a position phase, to
 * both _EmissionColor and _EmissiveColor through one shared property block.
 */
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    // --- Veins: the glow ------------------------------------------------------------------------
    // A slow swell of emission rather than a flicker, phased by position so neighbouring seams
    // do not pulse together. A cosine eased by a smoothstep holds the trough a touch longer.
    public sealed class VeinGlow : MonoBehaviour
    {
        public float Max = 1f, Period = 4.5f;
        private Renderer[] rs;
        private MaterialPropertyBlock mpb;
        private float phase;
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        private static readonly int Emissive = Shader.PropertyToID("_EmissiveColor");

        private void Start()
        {
            rs = GetComponentsInChildren<Renderer>();
            mpb = new MaterialPropertyBlock();
            // Phase is in seconds: a seam at x = 10, z = 0 runs 3.7 s ahead, most of a 4.5 s
            // Period.
            phase = transform.position.x * 0.37f + transform.position.z * 0.21f;
        }
        private void Update()
        {
            if (rs == null) return;
            float u = 0.5f - 0.5f * Mathf.Cos((Time.time + phase) * 2f * Mathf.PI / Period);   // 0 at rest, 1 at full
            // Ends and midpoint stay put but low values drop, so 0.2 becomes 0.104 and the glow
            // lingers near dark.
            u = u * u * (3f - 2f * u);                                                          // held troughs, quick rise
            Color c = Color.white * (Max * u);
            foreach (Renderer r in rs)
            {
                if (r == null || r.name.StartsWith("crystal")) continue; // the crystal is left as it is
                // Reading the renderer's block first keeps any other values already set on it.
                r.GetPropertyBlock(mpb);
                mpb.SetColor(Emission, c);
                mpb.SetColor(Emissive, c);
                r.SetPropertyBlock(mpb);
            }
        }
    }
}
