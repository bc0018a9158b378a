/*
 * Turns mastery stat values into effects, flooring each at zero. Night damage is zero by day, a
 * tree target needs gathering, chop damage and a native tree, and crit chance doubles on trees
 * when doubleTree holds.
 */
using UnityEngine;

namespace PassiveTree
{
    public static class ResourceMasteries
    {
        public static float OneHitChance(float value) => Mathf.Max(0f, value);

        public static float MineSplash(float value) => Mathf.Max(0f, value);

        public static float NightDamage(float value, bool night)
        {
            if (!night)
            {
                return 0f;
            }
            return Mathf.Max(0f, value);
        }

        public static bool IsTreeResource(bool gather, bool hasChopDamage, bool nativeTreeTarget)
        {
            return gather && hasChopDamage && nativeTreeTarget;
        }

        public static float CritChance(float value, bool tree, bool doubleTree)
        {
            return Mathf.Max(0f, tree && doubleTree ? value * 2f : value);
        }
    }
}
