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
  // A boar ahead of the player (and to the side), with the given health.
  private static Character SgBoar(Player p, float ahead, float side = 0f, float hp = 10000f)
    => RaMob("Boar", p.transform.position + Fw(p) * ahead + p.transform.right * side, hp);

  private static HitData SgHit(Player p, Character target, float slash,
    Skills.SkillType skill = Skills.SkillType.Swords)
  {
    // The hit lands on the target's centre and points along the player's forward direction.
    var h = new HitData { m_point = target.GetCenterPoint(), m_dir = Fw(p), m_skill = skill,
      m_hitType = HitData.HitType.PlayerHit };
    h.m_damage.m_slash = slash;
    h.SetAttacker(p);
    return h;
  }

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

  // Records what each hit on the watched target delivered.
  private static void Slam533Hit(Character __instance, HitData hit)
  {
    // Hits on any other character are ignored.
    if (__instance != slam533Target) return;
    slam533Delivery += $" delivered blunt={hit.m_damage.m_blunt:0.000}, total={hit.GetTotalDamage():0.000}, " +
      $"tags={CriticalHits.TagsOf(hit)}, current={HitContext.Current};";
  }
}
