/*
 * Helpers for combat tests. They spawn a boar ahead of the player, build a player slash hit,
 * flatten tooltip rich text, and find a mod status effect by key. A hook records every hit the
 * watched target slam533Target takes into slam533Delivery, so a test can read afterwards what was
 * delivered.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{

  // Rich text stripped and lines joined, cut to the given length.
  private static string Flat(string t, int max)
  {
    // Tags are removed and newlines become " | ". For example, Flat("<b>Hi</b>\nX", 5) gives "Hi |
    // X", which is 6 long, and is cut to "Hi | ...".
    t = Regex.Replace(t ?? "", "<[^>]+>", "").Replace("\n", " | ");
    if (t.Length <= max) return t;
    return t.Substring(0, max) + "...";
  }

  /// <summary>
  /// Status effects are looked up by the stable hash of "PassiveTree_" plus the key.
  /// </summary>
  private static StatusEffect SsOf(Player p, string key) =>
    p.GetSEMan()?.GetStatusEffect(("PassiveTree_" + key).GetStableHashCode());

  /// <summary>
  /// "-" when the effect is not a timed tree status or has no counter.
  /// </summary>
  private static string SsCounter(StatusEffect se) =>
    (se as TimedStatus.SE_TreeTimed)?.Counter ?? "-";
}
