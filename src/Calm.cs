using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
  /// <summary>
  /// The calm that quiet time earns: it is ready after thirty seconds in which the local player neither took nor
  /// landed a hit on a character.
  /// </summary>
  public static class Calm {
    public const float Quiet = 30f;
    /// <summary>
    /// Starting far in the past makes the calm ready as soon as the game begins.
    /// </summary>
    static float last = -1000f;
    public static bool Ready => Time.time - last >= Quiet;
    public static float Left => Mathf.Max(0f, Quiet - (Time.time - last));

    /// <summary>Fighting restarts the calm; when it was ready, the player's effects are refreshed.</summary>
    public static void Touch() {
      // Ready is read before the time is reset, so effects refresh only on the change from calm to
      // fighting, not on every hit.
      bool was = Ready; last = Time.time;
      if (was && Player.m_localPlayer != null) Effects.Refresh(Player.m_localPlayer);
    }

    /// <summary>For the checks: the quiet time counts as already passed, so the calm is ready now.</summary>
    public static void TestQuiet() {
      bool was = Ready; last = Time.time - Quiet;
      if (!was && Player.m_localPlayer != null) Effects.Refresh(Player.m_localPlayer);
    }

    /// <summary>Taking a hit or landing one counts.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    static class Character_Damage_Calm {
      static void Prefix(Character __instance, HitData hit) {
        var p = Player.m_localPlayer;
        if (p == null || __instance == null || hit == null) return;
        // Hits between other characters do not count; this check runs before the damage is
        // applied, so it counts even if the hit is blocked later.
        if (__instance == (Character)p || hit.GetAttacker() == (Character)p) Calm.Touch();
      }
    }
  }
}
