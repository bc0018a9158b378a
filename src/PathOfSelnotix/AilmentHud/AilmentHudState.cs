/*
 * Holds one snapshot of HUD input: seven ailment samples plus health, stagger, ward and thermal
 * mode. Clear resets the snapshot, and Allowed filters sample indices by thermal mode.
 */
using System;

namespace PathOfSelnotix.AilmentHud
{
    [Serializable]
    public struct AilmentSample
    {
        [UnityEngine.Range(0f, 1f)] public float Buildup, ArmorLoss, Reserve, Glow;
        public bool Active;
        public int Stacks, StackLimit;

        /// <summary>
        /// The small thresholds keep near-zero buildup or reserve from showing an entry.
        /// </summary>
        public bool Visible { get { return Buildup > 0.001f || Active || Stacks > 0 || ArmorLoss > 0f || Reserve > 0.001f; } }
        public float Coverage(AilmentId id)
        {
            if (!Active) return 0f;
            // An inactive sample always gives 0. Corrosion is scaled by armor loss, so ArmorLoss
            // 1.4 gives 1; every other active ailment gives full coverage.
            return id == AilmentId.Corrosion ? UnityEngine.Mathf.Clamp01(ArmorLoss) : 1f;
        }
    }

    public sealed class AilmentHudState
    {
        public float Health = 1f, Stagger, Ward, WardSpan;
        public bool Staggering, Friendly;
        public ThermalMode Thermal;
        public readonly AilmentSample[] Status = new AilmentSample[7];

        public void Clear()
        {
            Array.Clear(Status, 0, Status.Length);
            // Health resets to 1, not 0, while the other values reset to zero or off.
            Health = 1f; Stagger = 0f; Staggering = false; Friendly = false; Thermal = ThermalMode.None; Ward = 0f; WardSpan = 0f;
        }

        public bool Allowed(int k)
        {
            // Index 0 is allowed only in Fire mode and index 2 only in Frost mode. Every other
            // index is always allowed.
            return k != 0 && k != 2 || k == 0 && Thermal == ThermalMode.Fire || k == 2 && Thermal == ThermalMode.Frost;
        }
    }
}
