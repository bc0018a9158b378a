using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
  /// <summary>
  /// Careful builder: a player with the stat does no damage to removable pieces that someone built, neither with
  /// their own hits nor with their ballistas.
  /// </summary>
  public static class CarefulBuilder {
    /// <summary>Whether the hit is dropped. Both the sending side (Damage) and the receiving owner (RPC_Damage)
    /// are covered.</summary>
    internal static bool Blocks(Component target, HitData hit) {
      var p = target != null ? target.GetComponent<Piece>() : null;
      // Pieces with no creator, or ones that cannot be removed, take damage as usual.
      if (p == null || p.GetCreator() == 0L || !p.m_canBeRemoved) return false;
      // A ballista's hit has no Player as attacker, so the stat is read from whoever built the
      // ballista.
      var who = hit?.GetAttacker() as Player ?? Ballista.BuilderOf(hit);
      return who != null && ElementalBonuses.Read(who, Stat.CarefulBuilder) > 0f;
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    static class WearSend {
      /// <summary>
      /// Returning false skips the original method, so the blocked hit is never applied or sent.
      /// </summary>
      static bool Prefix(WearNTear __instance, HitData hit) => !Blocks(__instance, hit);
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    static class WearReceive {
      /// <summary>
      /// The owner checks again, so the hit is dropped even when the sender does not run this
      /// check.
      /// </summary>
      static bool Prefix(WearNTear __instance, HitData hit) => !Blocks(__instance, hit);
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    static class DestructibleSend {
      static bool Prefix(Destructible __instance, HitData hit) => !Blocks(__instance, hit);
    }

    [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
    static class DestructibleReceive {
      static bool Prefix(Destructible __instance, HitData hit) => !Blocks(__instance, hit);
    }
  }
}
