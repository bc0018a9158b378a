/*
 * Rewrites dodge chance in place as evasion rating at double the value, so 5 becomes 10; other
 * stats pass unchanged.
 */
using System;

namespace PassiveTree {
  // Old dodge chance is read as increased evasion rating.
  public static class LegacyEvasion {
    public const float DodgeToIncreased = 2f;
    public static void Convert(ref Stat key, ref float value) {
      if (key != Stat.DodgeChance) return;
      key = Stat.EvasionRatingPct;
      value = value * DodgeToIncreased;
    }
  }
}
