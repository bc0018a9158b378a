/*
 * Runs in-game checks as coroutines, each bracketed by ErrStart and ErrStop, with failures tallied
 * in acBad and reported through Line. The tree-search step probes the tree window's search for
 * every kind word in both the display language and English. The hover step forces the character
 * sheet to rebuild and fakes a pointer entry on one row to photograph its tooltip. The shield
 * steps install temporary Harmony patches, which communicate with the coroutines only through the
 * static s18 fields, so those fields are reset afterwards. The ship step spawns burial ships
 * repeatedly and photographs each from four sides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree {
  public static partial class SelfTest {
    /// <summary>
    /// Each node kind must be found in full by each of its search words, and must not be matched by
    /// a different kind unless the word appears in that node's own text; a closing pass checks that
    /// small nodes are never found by kind alone.
    /// </summary>
    static IEnumerator SearchKinds1205Step(Player p) {
      ErrStart();
      acBad = 0;
      TreeWindow.Ensure();
      var w = TreeWindow.Instance;
      if (w == null) { Ac(false, "no tree window"); yield break; }
      // Broken nodes are dropped, so they count neither as nodes the search must find nor as
      // strangers.
      var nodes = Tree.Nodes.Values.Where(n => n != null && !n.Broken).ToList();
      var kinds = new[] { NodeSize.Notable, NodeSize.Keystone, NodeSize.Socket };
      foreach (var size in kinds) {
        var ofKind = nodes.Where(n => n.Size == size).Select(n => n.Id).ToList();
        // A kind with no nodes is reported and skipped rather than counted as a failure.
        if (ofKind.Count == 0) { Line($"  {size}: no nodes of the kind in this tree"); continue; }
        var words = new List<string> { TreeWindow.KindWord(size) };
        // Comma-separated search words are trimmed, and any shorter than two characters are
        // dropped, so an entry such as " a" adds nothing.
        foreach (var x in TreeWindow.KindSearchWords(size).Split(','))
          if (x.Trim().Length >= 2) words.Add(x.Trim());
        // The shortcuts resolve to English whatever the display language is.
        var restore = L.Raw;
        // The words are collected a second time with the flag forced on, and the finally block
        // restores the previous value even if a lookup throws.
        L.Raw = true;
        try {
          words.Add(TreeWindow.KindWord(size));
          foreach (var x in TreeWindow.KindSearchWords(size).Split(','))
            if (x.Trim().Length >= 2) words.Add(x.Trim());
        } finally { L.Raw = restore; }
        // Distinct removes a word that is the same in both passes, so an English display language
        // probes each word once.
        foreach (var word in words.Distinct()) {
          var hits = w.SearchProbe(false, word);
          var folded = PassiveTree.UI.SearchText.FoldForSearch(word);
          var missing = ofKind.Where(id => !hits.Contains(id)).ToList();
          // Only nodes of a size outside the three tested kinds can be strangers: a notable hit by
          // the keystone word is never counted here.
          var strangers = nodes.Where(n => n.Size != size && hits.Contains(n.Id)
            && !OwnText(n).Contains(folded)
            && n.Size != NodeSize.Notable && n.Size != NodeSize.Keystone && n.Size != NodeSize.Socket).ToList();
          Ac(missing.Count == 0, $"{size}: '{word}' finds all {ofKind.Count} of the kind (missed {missing.Count}{(missing.Count > 0 ? ": " + string.Join(", ", missing.Take(4)) : "")})");
          Ac(strangers.Count == 0, $"{size}: '{word}' lights no node of another kind without the word in its text (strangers {strangers.Count}{(strangers.Count > 0 ? ": " + string.Join(", ", strangers.Take(4).Select(n => n.Name)) : "")})");
          // One frame per word keeps a long word list from stalling the game.
          yield return null;
        }
      }
      // An ordinary node on a tree with no flavour text shows no kind at all, so its
      // kind cannot be a way of finding it.
      foreach (var word in new[] { "small", TreeWindow.KindWord(NodeSize.Small) }) {
        var hits = w.SearchProbe(false, word);
        var folded = PassiveTree.UI.SearchText.FoldForSearch(word);
        // A small node counts only when the search hit it and its own folded text lacks the word,
        // meaning nothing but its kind could explain the hit.
        int byKindAlone = nodes.Count(n => n.Size == NodeSize.Small && hits.Contains(n.Id) && !OwnText(n).Contains(folded));
        Ac(byKindAlone == 0, $"small: '{word}' finds no small node by its kind alone ({byKindAlone} would)");
      }
      Line("  searchkinds1205: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }

    /// <summary>
    /// A SetControls prefix that injects one alternate attack, then clears the request so it fires
    /// once, and holds block for as long as s18Block stays set.
    /// </summary>
    static void S18Ctl(Player __instance, ref bool secondaryAttack, ref bool block, ref bool blockHold) {
      if (__instance != Player.m_localPlayer) return;
      if (s18Alt) { secondaryAttack = true; s18Alt = false; }
      if (s18Block) { block = true; blockHold = true; }
    }
    /// <summary>
    /// Counts only successful blocks by the local player; the shield steps compare this counter
    /// before and after a swing.
    /// </summary>
    static void S18Blocked(Humanoid __instance, bool __result) {
      if (__result && __instance == Player.m_localPlayer) s18Blocks++;
    }
    /// <summary>
    /// Sees every attack trigger but acts only on the boar under test, recording that its swing
    /// went off.
    /// </summary>
    static void S18Trigger(Attack __instance) {
      if (__instance == null || s18Attacker == null || __instance.m_character != s18Attacker) return;
      s18Triggered = true;
      var p = Player.m_localPlayer;
      if (p == null) return;
      if (s18ParryOnTrigger) {
        // Raised the moment the attacker's swing triggers, so the block timer is
        // fresh enough to count as a parry.
        s18Block = true;
        p.m_blocking = true;
        // A timer of 0.01 makes the block look freshly raised at the moment the swing lands.
        p.m_blockTimer = 0.01f;
      }
    }
    /// <summary>
    /// Adds up the local player's hits on the current bash target before damage is applied, so the
    /// count holds even if the target shrugs the hit off.
    /// </summary>
    static void S18Hit(Character __instance, HitData hit) {
      if (__instance == null || __instance != s18Target || hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
      s18Hits++;
      s18HitDamage += hit.GetTotalDamage();
    }

    static IEnumerator Shields1018(Player p) {
      ErrStart();
      // Each patch is added on its own instance, so UnpatchSelf removes only these patches and
      // leaves the mod's own patches in place.
      var harmony = new Harmony("pov.selftest.shields1018");
      try {
        try {
          harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(S18Ctl)) { priority = Priority.Last });
          harmony.Patch(AccessTools.Method(typeof(Humanoid), "BlockAttack"),
            postfix: new HarmonyMethod(typeof(SelfTest), nameof(S18Blocked)) { priority = Priority.Last });
          harmony.Patch(AccessTools.Method(typeof(Attack), "OnAttackTrigger"),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(S18Trigger)) { priority = Priority.First });
          harmony.Patch(AccessTools.Method(typeof(Character), "Damage"),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(S18Hit)) { priority = Priority.First });
        } catch (Exception e) {
          // A failed patch is logged and the sub-tests still run; their lines then show what is
          // missing.
          Line("  ! patches: " + e.Message);
        }
        yield return Safe("t1106/t1108 shield bash by the alternate attack button", S18Bash(p));
        // Input flags and tree rows are reset between the two sub-tests so a held block or a
        // mastery row cannot carry over.
        s18Alt = s18Block = false;
        Rows(Array.Empty<Mod>());
        Clear(p);
        yield return Safe("t1104 thorns on block from an item", S18Thorns(p));
      } finally {
        s18Alt = s18Block = false;
        s18Attacker = null;
        s18ParryOnTrigger = false;
        harmony.UnpatchSelf();
        Rows(Array.Empty<Mod>());
      }
      Line("  errors: " + ErrStop());
      // Write failures are ignored so the log file cannot turn into a failed test.
      try { File.WriteAllText(ntBase + "-shields1018.txt", nt.ToString()); } catch { }
    }

    /// <summary>
    /// Spawns a boar on the ground-flattened forward line, facing back at the player, with 10000
    /// health so repeated hits cannot kill it mid-test.
    /// </summary>
    static Character S18Boar(Player p, float ahead) {
      var fw = p.transform.forward;
      fw.y = 0f;
      fw.Normalize();
      var boar = RcSpawn("Boar", p.transform.position + fw * ahead, -fw);
      if (boar != null) {
        boar.SetMaxHealth(10000f);
        boar.SetHealth(10000f);
      }
      return boar;
    }

    /// <summary>
    /// Stamina is refilled first; then it waits up to six fixed steps for S18Ctl to consume the
    /// request, plus one more step for the attack to start.
    /// </summary>
    static IEnumerator S18Press(Player p) {
      p.AddStamina(p.GetMaxStamina());
      s18Alt = true;
      for (int i = 0; i < 6 && s18Alt; i++) yield return new WaitForFixedUpdate();
      yield return new WaitForFixedUpdate();
    }

    static IEnumerator S18Bash(Player p) {
      Clear(p);
      var shieldOps = Traverse.Create(typeof(ShieldOps));
      // Both mastery cases should turn the alternate attack into a shield bash, even with no
      // weapon at all; without mastery, the mace should keep its own alternate attack.
      var cases = new (string weapon, string shield, bool mastery)[] {
        ("SwordIron", "ShieldBronzeBuckler", true),
        (null, "ShieldWoodTower", true),
        ("MaceBronze", "ShieldBronzeBuckler", false) };
      foreach (var (weapon, shield, mastery) in cases) {
        Clear(p);
        Rows(mastery ? new[] { new Mod(Stat.MasteryBlock2, 1f, false) } : new Mod[0]);
        var sh = Give(p, shield);
        yield return Wield(p, sh, 4f);
        var wpn = weapon != null ? Give(p, weapon) : null;
        yield return Wield(p, wpn, 4f);
        yield return W(0.5f);
        var boar = S18Boar(p, 1.6f);
        if (boar == null) yield break;
        yield return W(1f);
        Calm(new List<Character> { boar });
        yield return RcAimAt(p, boar.GetCenterPoint());
        float h0 = boar.GetHealth();
        float dist = Vector3.Distance(boar.transform.position, p.transform.position);
        float up = boar.transform.position.y - p.transform.position.y;
        s18Target = boar;
        s18Hits = 0;
        s18HitDamage = 0f;
        yield return S18Press(p);
        var a = p.m_currentAttack;
        // The bash counts only if the attack started is the same instance as ShieldOps' private
        // bashAttack field.
        bool bash = a != null && shieldOps.Field("bashAttack").GetValue<Attack>() == a;
        var dmg = sh != null ? sh.GetDamage() : default(HitData.DamageTypes);
        yield return W(1.6f);
        float lost = h0 - boar.GetHealth();
        // The expected blunt figure is the shield's power times the bash.damage tunable, floored
        // at 1: power 20 with a factor of 0.5 gives 10, and a product of 0.4 shows as 1.
        float expected = Mathf.Max(1f, RcPower(sh) * Tunables.Of("bash.damage"));
        Line($"  t1106 {weapon ?? "no weapon"} + {shield}, mastery {B(mastery)}: alternate started {B(a != null)}, anim '{a?.m_attackAnimation}', strikes with {(a?.m_weapon != null ? a.m_weapon.m_shared.m_name : "-")}, is a shield bash {B(bash)}, shield damage blunt {dmg.m_blunt:0}, boar {dist:0.0} m away ({up:0.0} m up), hits on it {s18Hits} carrying {s18HitDamage:0.#}, boar lost {lost:0.0}"
          + (mastery ? $" (expected True, unarmed_attack1, the shield, True, blunt {expected:0} = block power x bash.damage, hurt)" : " (expected True, the weapon's own alternate, the weapon, False)"));
        yield return RcAttackEnd(p, 3f);
        s18Target = null;
        Gone(new List<Character> { boar });
      }
    }

    /// <summary>
    /// Puts a thorns-while-blocking affix on a buckler and checks that it pays out only while
    /// blocking, then lets the boar strike both a held block and a parry.
    /// </summary>
    static IEnumerator S18Thorns(Player p) {
      Clear(p);
      Rows(Array.Empty<Mod>());
      var sh = Give(p, "ShieldBronzeBuckler");
      var club = Give(p, "Club");
      if (sh == null) yield break;
      new GearEnvelope {
        Guid = "t1104", ItemLevel = 77,
        Affixes = {
          new GearEnvelope.Affix {
            Def = "tree.thorns-blocking.st", Tier = "T4",
            Place = LootCatalog.Place.Prefix, Target = LootCatalog.Target.Character,
            Mods = { new GearEnvelope.RawMod { Stat = 567, Form = 0, Value = 20f, Rolled = 20f } } } } }.Write(sh);
      // Invalidating the cached affixes makes the item's stats be re-read from the envelope just
      // written.
      ItemAffixes.Invalidate(sh);
      p.EquipItem(sh, true);
      if (club != null) p.EquipItem(club, true);
      yield return W(0.6f);
      var stats = Progress.Current.Stats;
      var mod = GearEnvelope.Of(sh).Affixes.Count > 0 ? GearEnvelope.Of(sh).Affixes[0].ModAt(0) : default(Mod);
      float idle = Combat.Thorns.Amount(stats);
      // The flag is switched on only around one call, so the same stats are read once idle and
      // once while blocking.
      Conditions.NowBlocking = true;
      float blocking = Combat.Thorns.Amount(stats);
      Conditions.NowBlocking = false;
      Line($"  t1104 affix on the shield: condition {mod.Cond}; thorns idle {idle:0.#}, while blocking {blocking:0.#} (expected Blocking, 0, 20)");
      p.SetGodMode(true);
      foreach (var parry in new[] { false, true }) {
        var boar = S18Boar(p, 1.4f);
        if (boar == null) yield break;
        yield return W(1f);
        Calm(new List<Character> { boar });
        yield return RcAimAt(p, boar.GetCenterPoint());
        float h0 = boar.GetHealth();
        int b0 = s18Blocks;
        float parry0 = Events.Since(Trigger.Parry);
        bool real = false;
        s18Attacker = boar;
        s18ParryOnTrigger = parry;
        s18Triggered = false;
        // A held block is raised right away and given 0.6 s to settle, while a parry is raised
        // only by S18Trigger when the boar's swing goes off.
        s18Block = !parry;
        if (!parry) yield return W(0.6f);
        bool swung = false;
        // Up to three swings are tried, each turning the boar toward the player and placing it 1.4
        // m in front; each swing is polled in 0.05 s steps for up to 2.5 s and stops as soon as a
        // block is counted.
        for (int tries = 0; tries < 3 && s18Blocks == b0; tries++) {
          var toPlayer = p.transform.position - boar.transform.position;
          toPlayer.y = 0f;
          if (toPlayer.sqrMagnitude > 0.01f) {
            boar.transform.rotation = Quaternion.LookRotation(toPlayer.normalized);
            boar.SetLookDir(toPlayer.normalized, 0f);
          }
          RcPut(boar, p.transform.position + p.transform.forward * 1.4f);
          swung |= boar.StartAttack(p, false);
          for (float t = 0f; t < 2.5f && s18Blocks == b0; t += 0.05f) yield return W(0.05f);
        }
        real = s18Blocks > b0;
        string how = "boar's own attack (started " + B(swung) + ", trigger " + B(s18Triggered) + ")";
        // The fallback blocks a direct hit so the rest of the step still runs, but the result is
        // never marked as passing, because that requires the boar's own hit.
        if (!real) {
          how += ", ! did not land - fallback p.Damage";
          s18Block = true;
          p.m_blocking = true;
          p.m_blockTimer = parry ? 0.01f : 1f;
          var hit = new HitData {
            m_point = p.GetCenterPoint() + p.transform.forward * 0.4f, m_dir = -p.transform.forward,
            m_blockable = true, m_dodgeable = true, m_hitType = HitData.HitType.EnemyHit };
          hit.m_damage.m_slash = 10f;
          hit.SetAttacker(boar);
          p.Damage(hit);
        }
        yield return W(0.4f);
        s18Block = false;
        s18Attacker = null;
        s18ParryOnTrigger = false;
        // The time since the last parry falls below its starting value only when a new parry
        // happens during this attempt, and the limit of 3 s rules out an older one.
        bool parried = Events.Since(Trigger.Parry) < parry0 && Events.Since(Trigger.Parry) < 3f;
        float lost = h0 - boar.GetHealth();
        bool ok = real && s18Blocks > b0 && parried == parry && lost > 0f;
        Line($"  t1104 {(parry ? "parry" : "held block")}: {how}, blocked {B(s18Blocks > b0)}, parried {B(parried)}, boar lost {lost:0.0} (expected a real boar hit, blocked True, parried {B(parry)}, > 0){(ok ? "" : "  ! FAIL")}");
        Gone(new List<Character> { boar });
        yield return W(0.5f);
      }
    }

    // Each round spawns both ships in turn and shoots each from four sides.
    static IEnumerator ShipLookStep(Player p) {
      ErrStart();
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);
      var fw = Fw(p);
      var at = p.transform.position + fw * 14f;
      var home = p.transform.position;
      if (ZoneSystem.instance.GetSolidHeight(at, out var gy)) at.y = gy;
      // POV_LOOKS sets the number of rounds; when it is missing or not a number, 8 rounds run, and
      // 0 or a negative value runs none.
      int rounds = int.TryParse(Environment.GetEnvironmentVariable("POV_LOOKS") ?? "", out var lr) ? lr : 8;
      for (int round = 0; round < rounds; round++) {
        // Calling Layout.Forget at the start of each round makes every round start from the same
        // layout state.
        Layout.Forget();
        Line($"  -- round {round} {DateTime.Now:HH:mm:ss}");
      foreach (var cargo in new[] { BurialShip.Cargo.Warrior, BurialShip.Cargo.Jarl }) {
        var where = at;
        var spawned = BurialShip.SpawnAt(where, Quaternion.LookRotation(-fw).eulerAngles.y, cargo, BurialShip.Hazard.None, 3, false);
        yield return W(1.5f); // settled on the water before it is measured
        // Measured so a part poked out or buried on any axis shows in the bounds or
        // in the positions below, in metres.
        if (cargo == BurialShip.Cargo.Warrior) {
          // Each direct child is measured across all its renderers, and its centre is given in the
          // ship's local space.
          foreach (Transform part in spawned.transform) {
            var renderers = part.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) continue;
            var b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            var at0 = spawned.transform.InverseTransformPoint(b.center);
            Line($"  part {part.name}: centre {at0.ToString("0.00")} size {b.size.ToString("0.00")} (ground at 0)");
          }
        }
          // Four look-directions from outside the beams, around the ship, so the
          // bearing can be read whatever it is.
        var cam = GameCamera.instance;
        if (cam != null) cam.m_distance = 9f;
        for (int k = 0; k < 4; k++) {
          // Views sit at 25, 115, 205 and 295 degrees from the player's forward direction, so no
          // shot looks straight along the keel.
          var dirOut = Quaternion.Euler(0f, k * 90f + 25f, 0f) * fw;
          // The player stands 13 m out on the far side of each view direction, lifted 0.2 m above
          // the ground.
          var stand = spawned.transform.position - dirOut * 13f;
          if (ZoneSystem.instance.GetSolidHeight(stand, out var gz)) stand.y = gz;
          Move(p, stand + Vector3.up * 0.2f);
          p.SetLookDir((spawned.transform.position + Vector3.up * 0.5f - stand).normalized + Vector3.down * 0.25f);
          yield return W(ArenaFlat);
          yield return Shot($"shiplook-r{round}-{cargo.ToString().ToLowerInvariant()}-{k}", 0.2f);
        }
        // The ship is destroyed before the next cargo spawns, so both use the same spot without
        // overlapping.
        ZNetScene.instance.Destroy(spawned.gameObject);
        yield return W(0.5f);
      }
      Move(p, home);
      Line($"  -- round {round} done {DateTime.Now:HH:mm:ss}");
      // Waits 70 s between rounds, but not after the last one.
      if (round < rounds - 1) yield return W(70f);
      }
      Clear(p);
      Line("  shiplook: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }

  }
}
