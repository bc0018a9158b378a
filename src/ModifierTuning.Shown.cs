using UnityEngine;

namespace PassiveTree
{
    // How a tuning value reads on the settings window's slider rows.
    public static partial class ModifierTuning
    {
        /// <summary>
        /// The word shown instead of a value the slider cannot show: -1 lies below the knob's range,
        /// 1 above it (a test value is not held to Min and Max).
        /// </summary>
        public static string PillText(int pill)
        {
            return pill < 0 ? L.Id("modknob.pill.below", "below range")
                : pill > 0 ? L.Id("modknob.pill.above", "above range") : "";
        }

        /// <summary>The value with one decimal, so 1.25 reads "1.3" and 2 reads "2.0".</summary>
        public static string OneDecimal(float v)
        {
            return v.ToString("0.0");
        }
    }

    public static class ModifierKnobs
    {
        /// <summary>0 inside the knob's range; -1 below Min, 1 above Max.</summary>
        public static int Pill(this ModifierTuning.Knob knob, float v)
        {
            return v < knob.Min ? -1 : v > knob.Max ? 1 : 0;
        }

        /// <summary>Where v sits on the knob's range, 0 at Min and 1 at Max.</summary>
        public static float Fraction(this ModifierTuning.Knob knob, float v)
        {
            return Mathf.InverseLerp(knob.Min, knob.Max, v);
        }

        /// <summary>The value at a fraction of the knob's range.</summary>
        public static float At(this ModifierTuning.Knob knob, float frac)
        {
            return Mathf.Lerp(knob.Min, knob.Max, Mathf.Clamp01(frac));
        }
    }
}
