using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A value lent out for a moment. The change is remembered and undone by Give. The field is not set
    // back if something else changed it in the meantime: that write must not be undone.
    public struct Borrowed
    {
        private float was;
        private float ours;
        private bool taken;

        /// <summary>
        /// Divides field by 1+faster: a 2 s time with faster 0.5 becomes 1.33 s. Zero, negative,
        /// NaN or infinite values leave the field alone, and Give then does nothing.
        /// </summary>
        public static Borrowed Faster(ref float field, float faster)
        {
            var b = new Borrowed { was = field };
            if (faster > 0f && !float.IsNaN(faster) && !float.IsInfinity(faster))
            {
                field = field / (1f + faster);
                b.ours = field;
                b.taken = true;
            }
            return b;
        }

        public static Borrowed Scaled(ref float field, float factor)
        {
            var b = new Borrowed { was = field };
            if (factor > 0f && factor != 1f && !float.IsNaN(factor) && !float.IsInfinity(factor))
            {
                field = field * factor;
                b.ours = field;
                b.taken = true;
            }
            return b;
        }

        public void Give(ref float field)
        {
            // An exact compare. Any other write since the borrow is left in place.
            if (!taken || field != ours) return;
            field = was;
        }
    }
}
