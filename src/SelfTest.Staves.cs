/*
 * Runs an in-game check of the summoning staves and the Grave Call ring, writing an OK or !! line
 * per check and a final problem count. It first saves three item icons as PNG files and confirms
 * that each staff in StarterStaves.Calls has its item, thrall prefab and recipe. Next it rolls
 * rare affixes on a staff and on twelve rings to check which affix families they can get. With +10
 * max eitr from the tree it casts from the held staff and follows the thralls through eitr
 * reservation, HUD count, refusal of a third summon, health decay and despawn. It then adds minion
 * duration and aggression and checks the lifetime and that a thrall finds a distant enemy. The
 * local counter bad is shared by every check, including those in GraveRingShots, and ErrStart
 * pairs with the closing ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    static IEnumerator Staves(Player p)
    {
      var bad = 0;
      // Each failed check increments bad, which the closing summary line reports.
      void Sqf(bool ok, string what) { if (ok) Line("OK  " + what); else { bad++; Line("!!  " + what); } }
      ErrStart();
      // Pins the environment clock at 0.5 of the day so every run's screenshots get the same
      // light.
      if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
      Clear(p);
      Rows();
      yield return W(0.3f);
      var o = ObjectDB.instance;
      foreach (var name in new[] { "PT_StaffBoneCall", "PT_StaffGraveCall", "PT_Ring_GraveCall" })
      {
        // A missing prefab, ItemDrop, item data or icon leaves sprite null, and that name is
        // skipped without writing a file.
        var sprite = o.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
        if (sprite == null) continue;
        var r = sprite.textureRect;
        // The whole atlas texture is blitted into a temporary render texture, and only the
        // sprite's rect is read back from it.
        var temp = RenderTexture.GetTemporary(sprite.texture.width, sprite.texture.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(sprite.texture, temp);
        // ReadPixels reads from RenderTexture.active, so the active target is swapped here and
        // restored before the temporary texture is released.
        var prev = RenderTexture.active; RenderTexture.active = temp;
        var tex = new Texture2D((int)r.width, (int)r.height, TextureFormat.ARGB32, false);
        // textureRect and ReadPixels both have their origin at the bottom left, so the rect's y is
        // used as it is; on a 512-high atlas a rect at y=0 with height 64 is read from y=0.
        tex.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
        tex.Apply();
        RenderTexture.active = prev; RenderTexture.ReleaseTemporary(temp);
        System.IO.File.WriteAllBytes(ntBase + "-icon-" + name + ".png", tex.EncodeToPNG());
        UnityEngine.Object.Destroy(tex);
      }
      foreach (var call in StarterStaves.Calls)
        {
          var item = o.GetItemPrefab(call.Id);
          var thrall = ZNetScene.instance.GetPrefab(call.Thrall);
          // Takes the first recipe whose crafted item's prefab name equals the call's id.
          var recipe = o.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == call.Id);
          Sqf(item != null && thrall != null && recipe != null,
            $"{call.Id}: item {item != null}, thrall {thrall != null}, recipe {(recipe != null ? string.Join(" ", recipe.m_resources.Select(x => x.m_resItem.name + "x" + x.m_amount)) : AgNone)}");
        }
      var staff = Give(p, "PT_StaffBoneCall");
      string note;
      // Fixed seed 7 keeps the roll repeatable; if Give returns null, the && stops before
      // Generate, and rolled is false.
      var rolled = staff != null && LootRoller.Generate(staff, 100, ItemRarity.Rare, 0f, new System.Random(7), "selftest", out note);
      var affs = rolled ? GearEnvelope.Of(staff).Affixes.Select(a => a.Def).ToList() : new List<string>();
      // Passes only if there is at least one affix and every affix id starts with summon. or
      // equals gear.potential.
      Sqf(rolled && affs.Count > 0 && affs.All(d => d.StartsWith("summon.") || d == "gear.potential"),
        "rare Bone Call staff affixes: " + string.Join(AgComma, affs) + " (expected only summon.* and gear.potential)");
      var ring = Give(p, "PT_Ring_GraveCall");
      var ringAffixes = 0;
      var saw = false;
      var sawSummon = false;
      // Twelve rolls with seeds 100 to 111, run only when the first ring was given; each rolled
      // ring is removed afterwards so the inventory does not fill up.
      for (var n = 0; n < 12 && ring != null; n++)
      {
        var roll = Give(p, "PT_Ring_GraveCall");
        if (roll == null) break;
        if (LootRoller.Generate(roll, 100, ItemRarity.Rare, 0f, new System.Random(100 + n), "selftest", out note))
          foreach (var a in GearEnvelope.Of(roll).Affixes)
          {
            ringAffixes++;
            if (a.Def.StartsWith("ring.added-") || a.Def.StartsWith("ring.damage-")) saw = true;
            if (a.Def.StartsWith("summon.")) sawSummon = true;
          }
        p.GetInventory().RemoveItem(roll);
      }
      // Passes only with at least one affix in total, no ring.added- or ring.damage- affix and at
      // least one summon. affix.
      Sqf(ringAffixes > 0 && !saw && sawSummon, $"12 rare Grave Call rings: {ringAffixes} affixes, ring damage affixes {saw}, minion affixes {sawSummon} (expected false, true)");
      // The tags are read from the first ring, which was never rolled.
      var rTags = ItemTags.Of(ring);
      Sqf(rTags.Has("summon") && rTags.Has("ring"), "ring tags: " + rTags);
      Clear(p);
      // The tree is replaced by a single flat +10 max eitr mod; RecomputeFood and the eitr top-up
      // then start the cast from a full pool.
      Rows(new Mod(Stat.MaxEitrFlat, 10f) { Form = Form.Flat });
      yield return W(0.5f);
      Effects.RecomputeFood(p);
      p.AddEitr(999);
      yield return W(0.3f);
      // Baseline for the reservation and release checks below.
      var base0 = p.GetMaxEitr();
      var bone = StarterStaves.CallOf("PT_StaffBoneCall");
      Line($"  max eitr with +10 from the tree: {base0:0.0}; one Bone Thrall reserves {StarterStaves.ReserveOf(bone, Progress.Current?.Stats):0.0}");
      var held = Give(p, "PT_StaffBoneCall");
      p.EquipItem(held);
      yield return W(ArenaFlat);
      var heldModel = Utils.FindChild(p.transform, "PT_Model_staffbonecall");
      Sqf(heldModel != null && heldModel.GetComponent<MeshRenderer>()?.enabled == true, "Bone Call staff model in the hand: " + (heldModel != null));
      var rightHand = Utils.FindChild(p.transform, "RightHand");
      if (rightHand != null && GameCamera.instance != null)
      {
        var camTf = GameCamera.instance.transform;
        var camWas = GameCamera.instance.enabled;
        GameCamera.instance.enabled = false;
        var cam = Camera.main;
        // Falls back to 65 when there is no main camera, so the restore on the later line is
        // harmless.
        var fov = cam != null ? cam.fieldOfView : 65f;
        if (cam != null) cam.fieldOfView = 30f;
        var handAt = rightHand.position;
        // Side view: 2.2 m to the player's right, 0.6 m forward and 0.2 m up from the hand,
        // narrowed to a 30 degree field of view.
        camTf.position = handAt + p.transform.right * 2.2f + p.transform.forward * 0.6f + Vector3.up * 0.2f;
        camTf.LookAt(handAt);
        yield return Shot("minions1023-staff-side", 0.4f);
        camTf.position = handAt + p.transform.forward * 2.4f + Vector3.up * 0.4f;
        camTf.LookAt(handAt);
        yield return Shot("minions1023-staff-front", 0.4f);
        if (cam != null) cam.fieldOfView = fov;
        GameCamera.instance.enabled = camWas;
      }
      // The flattened forward keeps the summon and enemy positions below on the ground plane.
      var fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
      var started = p.StartAttack(null, false);
      Character thrallA = null;
      var waited = 0f;
      // Polls every 0.2 s for at most 4 s, that is 20 polls, until the HUD lists a minion of this
      // player.
      while (waited < 4f && thrallA == null)
      {
        yield return W(0.2f);
        waited += 0.2f;
        thrallA = PassiveTree.UI.MinionHud.Mine(p).FirstOrDefault();
      }
      Sqf(started && thrallA != null, $"cast from the staff in hand: attack started {started}, thrall born {thrallA != null}");
      var reduced = p.GetMaxEitr();
      // Expects a drop of 5 within 0.6: a base of 60 to 55 passes, while 60 to 54.3 is 0.7 off and
      // fails.
      Sqf(Mathf.Abs(base0 - reduced - 5f) < 0.6f, $"max eitr {base0:0.0} -> {reduced:0.0} while the thrall lives (expected -5)");
      if (thrallA != null)
      {
        var humA = thrallA as Humanoid;
        var g = humA != null ? humA.GetCurrentWeapon() : null;
        var aiA = thrallA.GetComponent<MonsterAI>();
        // The tolerance used here is LumClipMax.
        Sqf(Mathf.Abs(thrallA.transform.localScale.x - 0.65f) < LumClipMax, $"thrall scale {thrallA.transform.localScale.x:0.00} (expected 0.65)");
        Sqf(g != null && g.m_dropPrefab != null && g.m_dropPrefab.name.EndsWith("_Fists") && g.m_shared.m_damages.m_blunt > 0f && g.m_shared.m_damages.m_slash == 0f,
        $"thrall weapon {g?.m_dropPrefab?.name} blunt {g?.m_shared.m_damages.m_blunt} slash {g?.m_shared.m_damages.m_slash} (expected fists, blunt only)");
        Sqf(aiA != null && aiA.GetFollowTarget() == p.gameObject, "thrall follows the summoner: " + (aiA?.GetFollowTarget()?.name ?? AgNobody));
        Sqf(CreatureTags.Minion(thrallA) && TamingHunting.Keeper(thrallA) == p, "thrall is a minion of the summoner: " + CreatureTags.Say(thrallA) + ", keeper " + TamingHunting.Keeper(thrallA)?.GetPlayerName());
      }
      StarterStaves.Summon(p, bone, 1, p.transform.position + fwd * 2.5f + p.transform.right * 1.5f, out var thrallB);
      yield return W(1f);
      // The second thrall is summoned directly rather than by a cast, 2.5 m ahead and 1.5 m to the
      // right.
      Sqf(thrallB != null && PassiveTree.UI.MinionHud.Shown == 2, $"second thrall {thrallB != null}, HUD shows {PassiveTree.UI.MinionHud.Shown} (expected 2)");
      Character thrallC;
      var cast = StarterStaves.Summon(p, bone, 1, p.transform.position + fwd * 2.5f, out thrallC);
      // Passes only when Summon returns false.
      Sqf(!cast, "a third thrall with +10 eitr: " + (cast ? "summoned" : "refused, no free eitr") + " (expected refused)");
      yield return W(2f);
      if (GameCamera.instance != null && thrallA != null)
      {
        var camTf = GameCamera.instance.transform;
        var camWas = GameCamera.instance.enabled;
        GameCamera.instance.enabled = false;
        // Aims at the midpoint of the two thralls, or at thrall A alone when B is missing.
        var spot = thrallA.transform.position + (thrallB != null ? thrallB.transform.position - thrallA.transform.position : Vector3.zero) * 0.5f;
        camTf.position = spot + (p.transform.position - spot).normalized * 4.5f + Vector3.up * 2.2f;
        camTf.LookAt(spot + Vector3.up * 0.4f);
        yield return Shot("minions1023-thralls", 0.4f);
        GameCamera.instance.enabled = camWas;
      }
      if (thrallA != null)
      {
        var life = thrallA.GetComponent<MinionLife>();
        var left = life.Life;
        // With a lifetime of 15 s this waits until 7.5 s have elapsed; health must then be between
        // 38% and 62% of the maximum.
        while (life != null && life.Elapsed < left * 0.5f) { yield return W(0.2f); }
        var h = thrallA.GetHealth() / thrallA.GetMaxHealth();
        Sqf(h > 0.38f && h < 0.62f, $"health at half the lifetime ({left:0.0} s): {h * 100f:0}% (expected ~50%)");
        // Waits until the thrall dies or 1.5 s past its lifetime, then allows one more second for
        // removal.
        while (thrallA != null && !thrallA.IsDead() && life != null && life.Elapsed < left + 1.5f) { yield return W(0.25f); }
        yield return W(1f);
        Sqf(thrallA == null || thrallA.IsDead(), "after its lifetime the thrall is gone: " + (thrallA == null || thrallA.IsDead()));
      }
      yield return W(4f);
      // After 4 more seconds the HUD must list no minions and max eitr must be within 0.6 of the
      // baseline, showing the reservation was released.
      Sqf(PassiveTree.UI.MinionHud.Mine(p).Count == 0 && Mathf.Abs(p.GetMaxEitr() - base0) < 0.6f, $"all thralls gone: HUD {PassiveTree.UI.MinionHud.Mine(p).Count}, max eitr back {p.GetMaxEitr():0.0} (expected {base0:0.0})");
      // Inc mods of 1 are read as +100% in the messages below; both are limited to minions by
      // Overs.
      Rows(new Mod(Stat.MaxEitrFlat, 10f) { Form = Form.Flat }, new Mod(Stat.EffectDurationPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Minion } },
      new Mod(Stat.AggressionPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Minion } });
      yield return W(1.5f);
      Effects.RecomputeFood(p);
      p.AddEitr(999);
      var days = StarterStaves.LifeOf(bone, Progress.Current?.Stats);
      Sqf(Mathf.Abs(days - 30f) < 0.5f, $"lifetime with +100% minion duration: {days:0.0} s (expected 30)");
      // Subtracting fwd puts the greyling 16 m behind the player; its MonsterAI is disabled so it
      // stays where it was placed.
      var ahead = p.transform.position - fwd * 16f;
      var foe = Mob(p, "Greyling", ahead);
      if (foe != null) { var fAi = foe.GetComponent<MonsterAI>(); if (fAi != null) fAi.enabled = false; }
      StarterStaves.Summon(p, bone, 1, p.transform.position + fwd * 2f, out var fighter);
      yield return W(1f);
      var hp0 = foe != null ? foe.GetHealth() : 0f;
      var thrallFight = fighter != null ? fighter.GetComponent<MinionLife>() : null;
      Line($"  thrall seeking radius with +100% aggression: {(thrallFight != null ? thrallFight.Radius() : 0f):0.0} m (enemy 16 m off)");
      var t = 0f;
      // Waits at most 12 s, in 48 steps, for the greyling to die or lose health.
      while (t < 12f && foe != null && !foe.IsDead() && foe.GetHealth() >= hp0) { yield return W(0.25f); t += 0.25f; }
      Sqf(foe == null || foe.IsDead() || foe.GetHealth() < hp0, $"the thrall found and hit an enemy 16 m behind the summoner: greyling {hp0:0} -> {(foe != null ? foe.GetHealth() : 0f):0}");
      if (GameCamera.instance != null && fighter != null)
      {
        var camTf = GameCamera.instance.transform;
        var camWas = GameCamera.instance.enabled;
        GameCamera.instance.enabled = false;
        var spot = fighter.transform.position;
        camTf.position = spot + (p.transform.position - spot).normalized * 3.5f + Vector3.up * 1.6f;
        camTf.LookAt(spot + Vector3.up * 0.4f);
        yield return Shot("minions1023-fight", 0.3f);
        GameCamera.instance.enabled = camWas;
      }
      if (foe != null && !foe.IsDead())
      {
        var znv = foe.GetComponent<ZNetView>();
        // Ownership is claimed before ZNetScene destroys the greyling.
        if (znv != null && znv.IsValid()) { znv.ClaimOwnership(); ZNetScene.instance.Destroy(foe.gameObject); }
      }
      yield return Shot("minions1023-hud", 0.3f);
      Rows();
      // The staff is unequipped before Clear so that nothing is left in the hand.
      if (p.GetRightItem() != null) p.UnequipItem(p.GetRightItem(), false);
      Clear(p);
      yield return W(0.5f);
      // Sqf is passed in so failures in the ring shots also count in bad.
      yield return GraveRingShots(p, Sqf);
      Clear(p);
      Rows();
      Line("  minions1023: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }
  }
}
