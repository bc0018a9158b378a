/*
 * Rules for slot capacity, wrap-around slot selection and skin compatibility.
 */
using System;

namespace PassiveTree.Gear;

public static class Rules
{
    public static int Capacity(string raw, int fallback)
    {
        // Examples: "5"→3, "0"→1, unparsable text with fallback −2→0.
        return int.TryParse(raw, out int value) ? Math.Max(1, Math.Min(3, value)) : Math.Max(0, Math.Min(3, fallback));
    }

    public static int Next(int current, int count, Func<int, bool> usable)
    {
        for (int step = 1; step <= count; step++)
        {
            // Example: current 2, count 4 tries 3, 0, 1, 2. The double modulo keeps a negative
            // current in range, and a count of 0 returns −1.
            int candidate = ((current + step) % count + count) % count;
            if (usable(candidate)) return candidate;
        }
        return -1;
    }

    public static bool Compatible(int originalType, int skinType, int originalSkill, int skinSkill, bool weapon)
    {
        return originalType == skinType && (!weapon || originalSkill == skinSkill);
    }
}
