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
  /// <summary>
  /// Removes every Trader within 80 m of the point, so the stall placed later is the only one in
  /// reach. Networked traders (valid ZNetView) are removed through ZNetScene; others are destroyed
  /// locally.
  /// </summary>
  static void RagnClean(Vector3 at)
  {
    foreach (var t in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
      if (t != null && Vector3.Distance(t.transform.position, at) < 80f)
      {
        var zn = t.GetComponent<ZNetView>();
        if (zn != null && zn.IsValid()) ZNetScene.instance.Destroy(t.gameObject);
        else UnityEngine.Object.Destroy(t.gameObject);
      }
  }

  /// just ragnlook: Ragn's stall, his model on it, his behaviour, collider, material and poses
  static System.Collections.IEnumerator RagnLookStep(Player p)
  {
    // acBad is zeroed so the tally in the closing line counts only this step's failures; ErrStart
    // here pairs with ErrStop in that same line.
    ErrStart(); acBad = 0;
    Clear(p);
    p.SetGodMode(true);
    yield return ToArena(p);
    NoMobs(p.transform.position);
    RagnClean(p.transform.position);
    yield return W(0.5f);
    yield return NpcCleanSpot(p, "ragnlook", 60f, 7f, GbClear);
    NoMobs(p.transform.position);
    var em = EnvMan.instance;
    // Weather state is captured before it is changed so the finally block can put it back; the 0.5
    // fallback matters only when EnvMan is missing, and then nothing is restored.
    bool todWas = em != null && em.m_debugTimeOfDay;
    float timeWas = em != null ? em.m_debugTime : 0.5f;
    // Debug time 0.5 pins the time of day and the forced "Clear" environment fixes the weather, so
    // every shot in the run gets the same light.
    if (em != null) { em.m_debugTimeOfDay = true; em.m_debugTime = 0.5f; em.SetForceEnvironment("Clear"); }
    var hud = Hud.instance;
    bool hudWas = hud != null && hud.m_userHidden;
    if (hud != null) hud.m_userHidden = true;
    PassiveTree.UI.RuneReveal.Muted = true;
    var cam = GameCamera.instance;
    // Declared outside the try so the finally block can destroy the stall however the run ends.
    Encounters.RagnStall ragn = null;
    try
    {
      var fw = Fw(p);
      var home = p.transform.position;
      // The stall goes 8 m ahead of the player; its height snaps to solid ground when a hit is
      // found, otherwise it keeps the player's height.
      var door = p.transform.position + fw * 8f;
      if (ZoneSystem.instance.GetSolidHeight(door, out var d, 1000)) door.y = d;
      var standAt = door;
      // Rotating to -fw makes the stall face back toward the player.
      ragn = Encounters.RagnStall.SpawnAt(standAt, Quaternion.LookRotation(-fw).eulerAngles.y);
      Ac(ragn != null, "Ragn's stall placed");
      // yield break inside the try still runs the finally block, which restores the weather and
      // HUD.
      if (ragn == null) yield break;
      var tr = ragn.Trader;
      // The trader's ranges are saved, then shrunk for the sitting shots (the check after the 2.5
      // s wait expects Stand=false); they are restored before the walk-in.
      float standWas = tr.m_standRange, greetWas = tr.m_greetRange, byeWas = tr.m_byeRange;
      tr.m_standRange = ArenaFlat; tr.m_greetRange = 0.8f; tr.m_byeRange = 1f;
      NoMobs(standAt);
      RagnCam.Who = p; RagnCam.Ragn = ragn.transform;

      var rig0 = Encounters.RagnModel.Rig(ragn.gameObject);
      Ac(Encounters.RagnModel.Dressed && rig0 != null, $"own model on Ragn (bundle prefab, Humanoid avatar): dressed {Encounters.RagnModel.Dressed}, rig {rig0 != null}");
      Line($"  trader ranges: stand {standWas}, greet {greetWas}, bye {byeWas}; dialog height {tr.m_dialogHeight}; ClassTrees.DevBuild {false} (showcase camera)");
      var anim = ragn.GetComponentInChildren<Animator>();
      Ac(anim != null && anim.isHuman && anim.avatar != null && anim.runtimeAnimatorController != null, $"animator: human {anim?.isHuman}, avatar {anim?.avatar?.name}, controller {anim?.runtimeAnimatorController?.name}, root motion {anim?.applyRootMotion}, culling {anim?.cullingMode}");
      Ac(ragn.GetComponentsInChildren<Animator>().Length == 1, $"one animator under Ragn ({ragn.GetComponentsInChildren<Animator>().Length}) - Haldor's body is gone");
      var col = ragn.GetComponent<CapsuleCollider>();
      // The interact-mask test shifts the mask right by the collider's layer and reads the lowest
      // bit; for layer 9 the result is 1 only if bit 9 of the mask is set.
      Line($"  collider: {(col != null ? $"capsule h {col.height:0.00} r {col.radius:0.00} centre {col.center.y:0.00}, layer {LayerMask.LayerToName(col.gameObject.layer)}, in the interact mask {(p.m_interactMask >> col.gameObject.layer & 1) == 1}" : "none")}; parts {ragn.transform.childCount}");
      var smr = rig0 != null ? rig0.GetComponentInChildren<SkinnedMeshRenderer>() : null;
      Line("  material: " + Encounters.RagnModel.MaterialInfo(smr?.sharedMaterial));
      // Counts cloth components under the stall that IsOn reports as simulated; the assertion
      // wants zero.
      int clothsOn = Encounters.RagnStall.Cloths(ragn.gameObject).Count(Encounters.RagnStall.IsOn);
      Ac(clothsOn == 0, $"the awning's cloth is not simulated ({clothsOn} simulated)");

      yield return W(2.5f);
      Ac(anim != null && !anim.GetBool("Stand"), "nobody near: Stand=false");
      float[] far = { RagnK * 2.6f, RagnK * 2.2f, RagnK * 3f, RagnK * 1.8f };
      float[] over = { RagnK * 3.4f, RagnK * 3f, RagnK * 3.8f };
      float[] sitBody = { RagnK * 0.75f, RagnK * 1f };
      float[] standBody = { RagnK * 0.9f, RagnK * 1.2f };
      yield return RagnLookShot(p, ragn, "sit-front", 0f, RagnK * 1.75f, over, RagnK * 0.7f, sitBody);
      yield return RagnLookShot(p, ragn, "sit-a35", 35f, RagnK * 1.7f, over, RagnK * 0.7f, sitBody);
      yield return RagnLookShot(p, ragn, "sit-side", 90f, RagnK * 1.05f, far, RagnK * 0.6f);
      yield return RagnLookShot(p, ragn, "sit-back", 180f, RagnK * 1.05f, far, RagnK * 0.6f);
      yield return RagnLookShot(p, ragn, "sit-face", 10f, RagnK, new[] { RagnK * 0.95f, RagnK * 1.1f }, RagnK * 0.98f);
      int childAll = ragn.transform.childCount, childProps = 0;
      // Children whose names begin with "!" count as location props and must match the layout's
      // parts whose Prefab begins with "!"; an empty layout also fails.
      foreach (Transform t in ragn.transform) if (t.name.StartsWith("!")) childProps++;
      var rl = Encounters.Layout.Get("ragn-stall");
      int props0 = rl?.Parts.Count ?? 0;
      int propsAll = rl?.Parts.Count(x => x.Prefab.StartsWith("!")) ?? 0;
      Ac(childProps == propsAll && propsAll > 0, $"camp: {childAll} parts under Ragn (layout {props0}), location props {childProps} of {propsAll} (Hildir's and Haldor's camps)");
      // an item on his counter must not sparkle with a light nobody asked for
      int sparks = 0;
      var sparkNames = new List<string>();
      foreach (Transform t in ragn.transform)
      {
        // A child holding a Light anywhere beneath it, inactive ones included, is skipped whole,
        // so only effects without a light count as sparkles.
        if (t.GetComponentInChildren<Light>(true) != null) continue;
        // Only active particle systems are listed (includeInactive false).
        foreach (var ps in t.GetComponentsInChildren<ParticleSystem>(false))
        {
          var rend = ps.GetComponent<ParticleSystemRenderer>();
          if (rend != null && !rend.enabled) continue; // a disabled renderer is not a blob
          var emit = ps.emission;
          // A system counts as drawing when emission is on, even with zero particles, or when
          // particles are still alive after emission stopped.
          if (!emit.enabled && ps.particleCount <= 0) continue;
          sparks++;
          sparkNames.Add($"{t.name}/{ps.name}");
        }
      }
      Ac(sparks == 0, $"no item sparkles on the goods ({sparks} drawing particle systems without a light{(sparkNames.Count > 0 ? ": " + string.Join(", ", sparkNames) : "")})");
      yield return RagnWide(p, ragn, "front34", new Vector3(5.2f, 2.6f, 7.2f), new Vector3(-0.2f, 1f, 0f));
      yield return RagnWide(p, ragn, "left34", new Vector3(-6.2f, 2.3f, 6f), new Vector3(0f, 1f, -0.3f));
      yield return RagnWide(p, ragn, "side", new Vector3(8.5f, 1.8f, 0.4f), new Vector3(0f, 1.1f, 0f));
      yield return RagnWide(p, ragn, "back34", new Vector3(5.5f, 3.2f, -6.5f), new Vector3(0f, 1.2f, -1f));
      yield return RagnWide(p, ragn, "high", new Vector3(0.5f, 9f, 6.5f), new Vector3(0f, 0f, -0.5f));
      // Without a rig the bounds are empty at the origin, so the logged top becomes minus the
      // stall's height.
      var sitB = rig0 != null ? rig0.WorldBounds() : new Bounds();
      Line($"  sitting: top {sitB.max.y - ragn.transform.position.y:0.00} m");

      // Real ranges are back before the walk, so the stand-up that follows comes from the trader's
      // own behaviour.
      tr.m_standRange = standWas; tr.m_greetRange = greetWas; tr.m_byeRange = byeWas;
      RagnCam.On = true; RagnCam.Shoulder = false;
      // The camera sits 2.6 RagnK in front of him and 1.15 RagnK up, looking at 0.7 RagnK above
      // his feet.
      RagnCam.At = ragn.transform.position + ragn.transform.forward * (2.6f * RagnK) + Vector3.up * (1.15f * RagnK);
      RagnCam.Look = ragn.transform.position + Vector3.up * (0.7f * RagnK);
      yield return RagnWalk(p, ragn, 15.5f, 15.5f, 0f, 0.12f);
      yield return RagnFilm(ragn, "standup", 8, 0.3f);
      yield return W(1f);
      RagnCam.Shoulder = true;
      // The greet range is widened to 4 only for this approach and reset right after the film.
      tr.m_greetRange = 4f;
      yield return RagnWalk(p, ragn, 14f, 3.3f, 0f, 0.2f);
      yield return RagnFilm(ragn, "greet", 10, 0.25f);
      tr.m_greetRange = greetWas;
      Ac(anim != null && anim.GetBool("Stand"), "player near: Stand=true");
      Ac(rig0 != null && rig0.States.Any(s => s.StartsWith("HaldorGreet")), "greeted (HaldorGreet played)");
      yield return W(2f);

      yield return RagnLookShot(p, ragn, "stand-front", 0f, RagnK * 1.85f, over, RagnK * 0.85f, standBody);
      yield return RagnLookShot(p, ragn, "stand-a35", 35f, RagnK * 1.8f, over, RagnK * 0.85f, standBody);
      yield return RagnLookShot(p, ragn, "stand-side", 90f, RagnK * 1.3f, far, RagnK * 0.75f);
      yield return RagnLookShot(p, ragn, "stand-back", 180f, RagnK * 1.3f, far, RagnK * 0.75f);
      yield return RagnLookShot(p, ragn, "stand-face", 8f, RagnK * 1.2f, new[] { RagnK * 0.95f, RagnK * 1.1f }, RagnK * 1.17f);
      var standB = rig0 != null ? rig0.WorldBounds() : new Bounds();
      float standTop = standB.max.y - ragn.transform.position.y, standBot = standB.min.y - ragn.transform.position.y;
      // Heights are measured from the stall's origin: the top must fall between 1.85 and 2.35 m
      // and the lowest point between -0.15 and 0.09 m.
      Ac(standTop > 1.85f && standTop < 2.35f, $"standing height {standTop:0.00} m (owner 03.11: ~2.0-2.1, a little taller than the player)");
      Ac(standBot > -0.15f && standBot < 0.09f, $"feet on the ground: lowest point {standBot:0.00} m");
      var mat = smr != null ? smr.sharedMaterial : null;
      var sh = mat != null ? mat.shader : null;
      Ac(sh != null && sh.isSupported && sh.name != "Hidden/InternalErrorShader", $"shader {sh?.name} supported {sh?.isSupported}, texture {smr?.sharedMaterial?.mainTexture?.name} {smr?.sharedMaterial?.mainTexture?.width}");
      var mainM = smr != null ? smr.sharedMaterial : null;
      // Passes when the material exists, any _MetallicGlossMap slot holds the texture named
      // PoV_Black, and any _Metallic value is exactly 0; a missing property passes that part.
      Ac(mainM != null && (!mainM.HasProperty("_MetallicGlossMap") || mainM.GetTexture("_MetallicGlossMap") != null && mainM.GetTexture("_MetallicGlossMap").name == "PoV_Black") && (!mainM.HasProperty("_Metallic") || mainM.GetFloat("_Metallic") == 0f), "no metal on his body: black metal mask, metallic 0 (an empty mask reads white - the body went metal and dark)");

      var counterP = ragn.Counter;
      if (ZoneSystem.instance.GetSolidHeight(counterP, out var counterH, 1000)) counterP.y = counterH;
      Move(p, counterP + Vector3.up * 0.1f);
      // The body is put to sleep right after the teleport so the player stays at the counter spot.
      p.m_body?.Sleep();
      // Zeroing y keeps the look direction horizontal.
      var toRagn = ragn.transform.position - counterP; toRagn.y = 0f;
      p.SetLookDir(toRagn.normalized, 0f);
      var stallFwd = toRagn.normalized;
      // In Unity's left-handed frame, Cross(up, forward) points right: forward +z gives +x.
      var stallSide = Vector3.Cross(Vector3.up, stallFwd); // the camera's right for this view
      RagnCam.Shoulder = false; RagnCam.On = true;
      // Camera 1.9 m behind the counter, 0.6 m to the right and 2.1 m up, an over-the-shoulder
      // view of his chest.
      RagnCam.At = counterP - stallFwd * 1.9f + stallSide * 0.6f + Vector3.up * 2.1f;
      RagnCam.Look = ragn.transform.position + Vector3.up * (0.85f * RagnK);
      yield return W(0.8f);
      var camC = GameCamera.instance;
      var camPos = camC.transform.position;
      var camFwd = camC.transform.forward;
      // RaycastAll returns hits unordered, so they are sorted by distance before the first six are
      // logged.
      var hits = Physics.RaycastAll(camPos, camFwd, 50f, p.m_interactMask).OrderBy(x => x.distance);
      Line($"  hover ray from the camera ({camPos.y - counterP.y:0.00} m up, {Vector3.Distance(camPos, ragn.transform.position):0.0} m from him): " + string.Join(" | ", hits.Take(6).Select(x => $"{x.collider.transform.root.name}/{x.collider.name} ({LayerMask.LayerToName(x.collider.gameObject.layer)}) {x.distance:0.0} m")));
      // Falls back to 1.6 m above the counter when the player has no eye transform.
      var blockers = RagnBlockers(ragn, p.m_eye != null ? p.m_eye.position : counterP + Vector3.up * 1.6f, new[] { RagnK * 0.9f, RagnK * 1.15f });
      Ac(blockers.Count == 0, "nothing of the stall between the buyer's eye and Ragn's chest and head" + (blockers.Count > 0 ? ": " + string.Join(", ", blockers.Distinct()) : ""));
      var hoverObj = p.GetHoverObject();
      Ac(hoverObj != null && hoverObj.GetComponentInParent<Encounters.RagnStall>() == ragn, "hover finds Ragn from the counter (aim over the shoulder at his chest): " + (hoverObj != null ? $"{hoverObj.transform.root.name}/{hoverObj.name}" : "nothing"));
      var hoverText = tr.GetHoverText();
      Ac(hoverText.Contains(Encounters.RagnStall.Name), "hover text: " + hoverText.Replace("\n", " | "));

      // The HUD is shown only for the hover screenshot, so the hover text is in the image.
      if (hud != null) hud.m_userHidden = false;
      yield return Shot("ragnlook-hover", 0.4f);
      if (hud != null) hud.m_userHidden = true;
      // Interact is called by reflection with the (GameObject, bool, bool) overload, and only when
      // the hover resolved to this stall; otherwise a failure is recorded instead.
      if (hoverObj != null && hoverObj.GetComponentInParent<Encounters.RagnStall>() == ragn)
        AccessTools.Method(typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })?.Invoke(p, new object[] { hoverObj, false, false });
      else Ac(false, "Use skipped: the hovered object is not Ragn (" + (hoverObj != null ? $"{hoverObj.transform.root.name}/{hoverObj.name}" : "nothing") + ")");
      yield return W(0.6f);
      Ac(StoreGui.IsVisible(), $"Use on the hovered Ragn opens his window (visible {StoreGui.IsVisible()})");
      // Unity's == null is true for destroyed objects, so this stops the run if the stall was
      // destroyed or the local player changed during Use.
      if (ragn == null || Player.m_localPlayer != p) { Ac(false, "Ragn or the player is gone after Use - the run stops here"); yield break; }
      if (hud != null) hud.m_userHidden = false;
      yield return RagnFilm(ragn, "window-talk", 6, 0.3f);
      // The window is closed before RandomTalk so the talk film shows no trade window.
      StoreGui.instance.Hide();
      yield return W(0.5f);
      if (hud != null) hud.m_userHidden = true;
      // RandomTalk is reached by reflection, and nothing is invoked if the lookup returns null.
      AccessTools.Method(typeof(Trader), "RandomTalk")?.Invoke(tr, null);
      yield return RagnFilm(ragn, "talk", 8, 0.3f);
      Ac(rig0 != null && rig0.States.Any(s => s.StartsWith("HaldorSmallTalk")), "talk gesture (HaldorSmallTalk played)");
      // The purchase hook is called directly with null; the check after the film looks for a
      // HaldorTrade state in the rig.
      tr.OnBought(null);
      yield return RagnFilm(ragn, "buy", 8, 0.3f);
      Ac(rig0 != null && rig0.States.Any(s => s.StartsWith("HaldorTrade")), "purchase gesture (HaldorTrade played)");
      yield return W(1.5f);
      RagnCam.Shoulder = false;
      // The camera swings 30° to his other side, 3.2 RagnK out and 1.7 RagnK up, for the walk
      // away.
      RagnCam.At = ragn.transform.position + Quaternion.Euler(0f, -30f, 0f) * ragn.transform.forward * (3.2f * RagnK) + Vector3.up * (1.7f * RagnK);
      RagnCam.Look = ragn.transform.position + Vector3.up * (0.85f * RagnK);
      yield return RagnWalk(p, ragn, 3.3f, 15.5f, 0f, 0.15f);
      yield return RagnFilm(ragn, "goodbye", 6, 0.25f);
      yield return RagnWalk(p, ragn, 15.5f, 19f, 0f, 0.12f);
      RagnCam.Shoulder = false;
      RagnCam.At = ragn.transform.position + Quaternion.Euler(0f, 30f, 0f) * ragn.transform.forward * (2.6f * RagnK) + Vector3.up * (1.15f * RagnK);
      RagnCam.Look = ragn.transform.position + Vector3.up * (0.6f * RagnK);
      yield return RagnFilm(ragn, "sitdown", 10, 0.35f);
      yield return W(2f);
      Ac(anim != null && !anim.GetBool("Stand"), "player gone: Stand=false");
      Ac(rig0 != null && rig0.States.Any(s => s.StartsWith("HaldorSitDown")), "sat down again (HaldorSitDown played)");
      Line("  states: " + (rig0 != null ? string.Join(" > ", rig0.States) : "-"));
      Line($"  final: {RagnState(ragn)}");
      // Moves the player back to where the step started.
      Move(p, home);
    }
    finally
    {
      // Runs on every exit: the camera rig lets go of the player and the stall, the stall is
      // destroyed, and weather and HUD get their saved values.
      RagnCam.On = false; RagnCam.Who = null; RagnCam.Ragn = null;
      if (ragn != null) ZNetScene.instance.Destroy(ragn.gameObject);
      if (em != null) { em.m_debugTimeOfDay = todWas; em.m_debugTime = timeWas; em.SetForceEnvironment(""); }
      if (hud != null) hud.m_userHidden = hudWas;
      PassiveTree.UI.RuneReveal.Muted = false;
      // Camera distance is set to 4 rather than to a saved value.
      if (cam != null) cam.m_distance = 4f;
    }
    Line("  ragnlook: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
  }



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
