/*
 * Runs a scripted in-game check of a custom trader stall and keeps the helpers that drive
 * synthetic attacks. RagnLookStep clears nearby traders and places the stall in front of the
 * player. It then pins daytime clear weather and hides the HUD, asserts the model, animator,
 * collider, material and props, films fixed angles, and walks the player in and out to drive the
 * stand, greet, goodbye and sit states. From the counter it opens the trade window through hover
 * and Interact. A finally block restores the world, so an early exit leaves nothing behind. The Rs
 * helpers share static flags (rsHold, rsPress, rsAlt) that RsCtl copies into the local player's
 * attack inputs, and RsHit appends the player's hits to rsHits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{



  // ---- helpers ----

  /// the synthetic inputs: the local player's attack flags, set from the self-test's statics
  static void RsCtl(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
  {
    // Only the local player's inputs are touched.
    if (__instance != Player.m_localPlayer) return;
    // Flags only ever set inputs true and never clear them, so while all three are off the
    // player's own input passes unchanged.
    if (rsHold) attackHold = true;
    if (rsPress) attack = true;
    if (rsAlt) { secondaryAttack = true; secondaryAttackHold = true; }
  }

  /// records every hit the local player lands on another character
  static void RsHit(Character __instance, HitData hit)
  {
    var me = Player.m_localPlayer;
    // Skips hits on the local player and hits whose attacker is not the local player.
    if (me == null || hit == null || __instance == null || __instance == me || hit.GetAttacker() != me) return;
    // Each entry holds the victim, the hit's total damage and HitContext.Current at that moment.
    rsHits.Add((__instance, hit.GetTotalDamage(), HitContext.Current));
  }

  /// turn the player and their look toward a point
  static void RsAim(Player p, Vector3 at)
  {
    var d = (at - p.GetEyePoint()).normalized;
    var flat = new Vector3(d.x, 0f, d.z);
    // A near-vertical aim leaves almost no horizontal part (length under 0.01), where LookRotation
    // is degenerate, so the yaw is left as it was.
    if (flat.sqrMagnitude > 1e-4f)
    {
      p.transform.rotation = Quaternion.LookRotation(flat);
      // m_lookYaw is set through Traverse, so the look state agrees with the body rotation.
      Traverse.Create(p).Field("m_lookYaw").SetValue(Quaternion.LookRotation(flat));
    }
    // Pitch is -asin(d.y) in degrees: a target 45° up gives d.y ≈ 0.707 and a pitch of -45; the
    // clamp keeps float drift inside asin's range.
    Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg);
    p.SetLookDir(d, 0f);
  }

  /// the secondary attack: aim, then hold the flag for two fixed frames so RsCtl passes it on
  static IEnumerator RsAlt(Player p, Vector3 at)
  {
    RsAim(p, at);
    // One fixed step after aiming, the flag goes up and stays up for two fixed steps before it
    // drops.
    yield return new WaitForFixedUpdate();
    rsAlt = true;
    yield return new WaitForFixedUpdate();
    yield return new WaitForFixedUpdate();
    rsAlt = false;
  }

  /// one click: aim + synthetic press + release
  static IEnumerator RsPress(Player p, Vector3 at)
  {
    RsAim(p, at);
    yield return new WaitForFixedUpdate();
    rsPress = true;
    yield return new WaitForFixedUpdate();
    yield return new WaitForFixedUpdate();
    rsPress = false;
  }

  /// draw out and hold until fully drawn (plus a human beat), then let it fly
  static IEnumerator RsDraw(Player p, Vector3 at, float extra = 0f)
  {
    // Stamina is topped up first so the draw cannot stall on an empty bar.
    p.AddStamina(999f);
    float t0 = Time.time, full = -1f;
    // Eight seconds is the hard ceiling if the draw never reaches full.
    while (Time.time - t0 < 8f)
    {
      RsAim(p, at);
      rsHold = true;
      // full records the first moment the draw reaches 0.999; the loop breaks once extra seconds
      // have passed since then, so extra 0 releases in that same step.
      if (p.GetAttackDrawPercentage() >= 0.999f && full < 0f) full = Time.time;
      if (full >= 0f && Time.time - full >= extra) break;
      yield return new WaitForFixedUpdate();
    }
    // The hold is dropped after the loop on both exits, full draw and timeout.
    rsHold = false;
  }

  /// wait for an event with a hard ceiling - no unbounded Wait(until)
  static IEnumerator RsUntil(Func<bool> ok, float patience)
  {
    // Polls once a frame for at most patience seconds and ends silently on timeout, so the caller
    // must check the condition again.
    float t0 = Time.time;
    while (!ok() && Time.time - t0 < patience) yield return null;
  }
}
