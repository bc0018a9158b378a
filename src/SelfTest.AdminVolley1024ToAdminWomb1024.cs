/*
 * In-game checks drive real attacks and the Womb of Corruption jewel through the game's own code
 * and measure what comes out. The two volley steps clone a weapon's attack, give the player a
 * budget of stamina or eitr worth a set number of shots, and fire a four-projectile burst. Each
 * one counts the new projectiles and the resources spent. The womb step rolls the jewel many
 * times, then sockets and unsockets it for each penalty, samples drop odds with a seeded generator
 * and materializes rewards. Every step changes shared game or progress state and puts it back in a
 * finally block or at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    /// <summary>
    /// Runs every budget against both resource modes: charged per burst, or charged once up front
    /// by the test.
    /// </summary>
    static IEnumerator AdminVolley1024Step(Player p) {
      ErrStart();
      bad = 0;
      Clear(p);
      Rows();
      var weapon = GiveRaw(p, "SpearFlint"); p.EquipItem(weapon);
      foreach (bool perBurst in new[] { false, true })
      foreach (float multiplier in new[] { 5f, 2.4f, 1.01f }) {
        // Cloning the spear's secondary attack lets the test set the projectile count and charge
        // mode without touching the weapon's shared data.
        Attack a = weapon.m_shared.m_secondaryAttack.Clone();
        a.m_character = p; a.m_weapon = weapon; a.m_projectiles = 4; a.m_perBurstResourceUsage = perBurst;
        float need = a.GetAttackStamina(); It(need > 0f && a.m_attackProjectile != null, "t946 real spear attack has a stamina cost and projectile");
        p.m_stamina = need * multiplier; float before = p.GetStamina();
        // When not charging per burst, the test pays for one shot itself, yet the check still
        // expects need × expected in total, so the burst must charge for the other shots.
        if (!perBurst) p.UseStamina(need);
        // Taking a snapshot of the existing projectiles means only the shots from this burst are
        // counted.
        var old = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).ToList();
        a.FireProjectileBurst();
        var shots = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(f => !old.Contains(f)).ToList();
        // The budget is a multiple of one shot's cost, so the shot count is its floor, capped at
        // four: 5 gives 4, 2.4 gives 2, and 1.01 gives 1.
        int expected = Mathf.Min(4, Mathf.FloorToInt(multiplier));
        It(shots.Count == expected && Mathf.Abs(before - p.GetStamina() - need * expected) < 0.01f, $"t946 native four-projectile volley, per-burst={perBurst}, budget={multiplier}: fired={shots.Count}, stamina={before - p.GetStamina():0.###}, expected={need * expected:0.###}");
        foreach (Projectile f in shots) ZNetScene.instance.Destroy(f.gameObject);
      }
      // An attack with no stamina cost, fired with an empty stamina pool, must still release all
      // four shots and leave stamina at zero.
      Attack zero = weapon.m_shared.m_secondaryAttack.Clone(); zero.m_character = p; zero.m_weapon = weapon; zero.m_attackStamina = 0f; zero.m_projectiles = 4; p.m_stamina = 0f;
      var zeroOld = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).ToList();
      zero.FireProjectileBurst();
      var zeroShots = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(f => !zeroOld.Contains(f)).ToList();
      It(zeroShots.Count == 4 && p.GetStamina() == 0f, "t946 zero-cost attacks retain their native resource rules");
      foreach (Projectile f in zeroShots) ZNetScene.instance.Destroy(f.gameObject);
      Clear(p); Rows();
      yield return W(0.2f);
      Line("  adminvolley1024: " + (bad == 0 ? "OK" : bad + " problem(s)")); Line("  errors: " + ErrStop());
    }

    static IEnumerator AdminVolleyEitr1025Step(Player p) {
      ErrStart();
      bad = 0;
      Clear(p);
      Rows();
      var weapon = GiveRaw(p, "StaffFireball"); p.EquipItem(weapon);
      var withEitr = weapon.Clone();
      // MemberwiseClone is a shallow copy, so the attack is cloned as well; otherwise setting the
      // eitr cost would change the attack of every staff of this kind.
      withEitr.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(weapon.m_shared, null);
      withEitr.m_shared.m_attack = weapon.m_shared.m_attack.Clone();
      withEitr.m_shared.m_attack.m_attackEitr = 20f;
      // The player's pools and the world rates are overwritten inside the loop and must be put
      // back in finally, or later steps would run with the wrong values.
      float savedStamina = p.m_stamina, savedEitr = p.m_eitr;
      float oldStaminaRate = Game.m_staminaRate, oldEitrRate = Game.m_eitrRate;
      try {
        foreach (bool both in new[] { false, true })
        foreach (bool perBurst in new[] { false, true })
        foreach (float worldRate in new[] { 1f, 2f, 0.5f })
        foreach (Vector2 budget in new[] { new Vector2(5f, 5f), new Vector2(2.4f, 5f), new Vector2(5f, 2.4f), new Vector2(1.01f, 5f), new Vector2(5f, 1.01f) }) {
          // Global world modifiers are themselves cost modifiers, so the global positive-budget path must pass before Eitr is reduced.
          if (worldRate < 1f && (budget.y < 2f || (both && budget.x < 2f))) continue;
          Game.m_staminaRate = worldRate; Game.m_eitrRate = worldRate;
          Attack a = withEitr.m_shared.m_attack.Clone();
          // Without both, the stamina cost is zero and the stamina pool is set to zero, so only
          // eitr limits the volley.
          a.m_character = p; a.m_weapon = withEitr; a.m_projectiles = 4; a.m_perBurstResourceUsage = perBurst; a.m_attackStamina = both ? 10 : 0;
          float stamina = a.GetAttackStamina(); float eitr = a.GetAttackEitr(p, withEitr);
          // The budgets are measured in shots at the rate-adjusted cost: if a shot costs 20 eitr,
          // rate 2 makes it 40, so budget 2.4 gives 96 eitr, two shots and 80 spent.
          float modifiedStamina = stamina * worldRate, modifiedEitr = eitr * worldRate;
          p.m_stamina = both ? modifiedStamina * budget.x : 0f; p.m_eitr = modifiedEitr * budget.y;
          float beforeStamina = p.GetStamina(), beforeEitr = p.GetEitr();
          if (!perBurst) { p.UseStamina(stamina); p.UseEitr(eitr); }
          var before = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).ToList();
          a.FireProjectileBurst();
          var shots = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(f => !before.Contains(f)).ToList();
          int expected = Mathf.Min(4, Mathf.FloorToInt(budget.y));
          // When both resources are spent, the scarcer budget decides the shot count: (2.4, 5)
          // allows 2 shots.
          if (both) expected = Mathf.Min(expected, Mathf.FloorToInt(budget.x));
          It(shots.Count == expected && Mathf.Abs(beforeStamina - p.GetStamina() - modifiedStamina * expected) < 0.01f
            && Mathf.Abs(beforeEitr - p.GetEitr() - modifiedEitr * expected) < 0.01f, $"volley both={both}, per-burst={perBurst}, world rate={worldRate}, budgets={budget}: fired={shots.Count}/{expected}, stamina={beforeStamina - p.GetStamina():0.##}, eitr={beforeEitr - p.GetEitr():0.##}");
          foreach (Projectile shot in shots) ZNetScene.instance.Destroy(shot.gameObject);
        }
      } finally {
        Game.m_staminaRate = oldStaminaRate; Game.m_eitrRate = oldEitrRate;
        p.m_stamina = savedStamina; p.m_eitr = savedEitr; Clear(p); Rows();
      }
      yield return W(0.1f);
      Line("  adminvolleyeitr1025: " + (bad == 0 ? "OK" : bad + " problem(s)")); Line("  errors: " + ErrStop());
    }

    static IEnumerator AdminWomb1024Step(Player p) {
      ErrStart();
      bad = 0;
      Clear(p);
      Rows();
      var context = Progress.Current;
      // Unity's random state and the set of allocated nodes are captured here and restored in the
      // final block.
      var oldRandom = UnityEngine.Random.state;
      var originalAllocated = new HashSet<string>(context.Allocated);
      var item = GiveRaw(p, "PT_Jewel_WombOfCorruption");
      LootAffixes.EnsureRolled(item);
      item.m_customData.Remove("pt.unid");
      var gem = Jewels.Find("PT_Jewel_WombOfCorruption");
      It(gem != null && Jewels.IconOf(gem) != null && Jewels.SocketIconOf(gem) != null, "t1772 registered unique and both provided icons");
      var penalties = new HashSet<string>(); var nodes = new HashSet<string>(); bool exact = true; int low = 99, high = 0;
      for (int roll = 0; roll < 6000; roll++) {
        var rolled = WombOfCorruption.Roll();
        // Each roll must have exactly two affixes: the first allocates a keystone node, and the
        // second is a penalty whose value lies between 10 and 20.
        exact &= rolled.Count == 2 && rolled[0].Id == LootAffixes.AllocatesNode.Id && Tree.Nodes[rolled[0].Ref].Size == NodeSize.Keystone && rolled[1].Value >= 10f && rolled[1].Value <= 20f;
        penalties.Add(rolled[1].Id); nodes.Add(rolled[0].Ref); low = Mathf.Min(low, (int)rolled[1].Value); high = Mathf.Max(high, (int)rolled[1].Value);
      }
      // Because the values are truncated to int before taking the minimum and maximum, reaching 10
      // and 20 means both ends of the range came up within 6000 rolls.
      It(exact && penalties.Count == 6 && low == 10 && high == 20 && nodes.Count > 1, "t1772 6000 rolls: exactly two affixes, all six penalties, full 10..20 range, keystones=" + nodes.Count);
      // Each entry lines up by index with LootAffixes.WombPenalties; penalty 1 is expected to
      // reduce armor, evasion and shield together.
      var stats = new[] { new[] { Stat.DamagePct }, new[] { Stat.ArmorPct, Stat.EvasionRatingPct, Stat.ShieldPct }, new[] { Stat.MaxHealthPct }, new[] { Stat.MaxEitrPct }, new[] { Stat.MoveSpeedPct }, new[] { Stat.MaxStaminaPct } };
      var node = Tree.Nodes.Values.First(n => !context.Allocated.Contains(n.Id));
      try {
        for (int penaltyIndex = 0; penaltyIndex < 6; penaltyIndex++) {
          // Setting the penalty to this index at value 20 fixes the result: a 0.5 more bonus
          // becomes 1.5 × 0.8 = 1.2, a share of 0.2.
          var rolled = WombOfCorruption.Roll(); rolled[1].Id = LootAffixes.WombPenalties[penaltyIndex].Id; rolled[1].Value = 20f;
          item.m_customData["pt.loot"] = LootAffixes.Encode(rolled); context.Allocated.Add(node.Id); Jewels.Place(p, node.Id, Jewels.Gem.Of(item), true); context.AfterChange();
          // The granted keystone is tracked in FreeByAffix and never enters Allocated.
          It(context.FreeByAffix.Contains(rolled[0].Ref) && !context.Allocated.Contains(rolled[0].Ref), "t1772 socket grants free keystone: penalty " + penaltyIndex);
          var set = new StatSet(); foreach (var stat in stats[penaltyIndex]) set.AddAll(new[] { new Mod(stat, 0.5f, false) { Form = Form.More } });
          GemEffects.AddStats(set, context);
          It(stats[penaltyIndex].All(s => Mathf.Abs(set.MoreShare(Attrs.Canon(s)) - 0.2f) < 0.0001f), $"t1772 penalty {penaltyIndex} multiplies existing bonus (1.5 × .8 = 1.2)");
          var restored = Jewels.Gem.Parse(Jewels.GemIn(p, node.Id).Raw);
          // The comparison uses the encoded strings, so the parsed socket data must give back the
          // same node and penalty.
          It(LootAffixes.Encode(restored.Affixes) == LootAffixes.Encode(rolled), "t1772 socket save round-trip preserves exact node and penalty");
          var removed = Jewels.TakeOut(p, node.Id);
          It(!context.FreeByAffix.Contains(rolled[0].Ref), "t1772 unsocket removes free keystone");
          // The returned jewel is removed from the inventory so that the six passes don't pile up
          // copies.
          if (removed != null) p.GetInventory().RemoveItem(removed);
        }
        var drop = new LootDrops.Context { Source = "creature", Corrupted = true, Level = 1, Gate = p, Creature = "Greydwarf", Biome = "Meadows" };
        // The fixed seed makes the sample the same on every run; at 1 in 500, 500000 samples
        // should give about 1000 drops, checked within 900 to 1100.
        var rng = new System.Random(1772); int dropped = 0;
        for (int sample = 0; sample < 500000; sample++) if (WombOfCorruption.Drops(drop, rng)) dropped++;
        It(dropped > 900 && dropped < 1100, "t1772 drop frequency=" + dropped + "/500000 (~1/500)");
        drop.Corrupted = false; It(!Enumerable.Range(0, 10000).Any(_ => WombOfCorruption.Drops(drop, rng)), "t1772 no drops outside mist");
        drop.Corrupted = true; drop.Source = "chest"; It(!Enumerable.Range(0, 10000).Any(_ => WombOfCorruption.Drops(drop, rng)), "t1772 no chest drops");
        drop.Source = "creature"; LootDrops.Simulating = true;
        LootDrops.Reward reward = null;
        for (int sample = 0; sample < 10000 && reward == null; sample++)
          reward = LootDrops.Roll(drop, rng).Find(r => r.Prefab.name == "PT_Jewel_WombOfCorruption");
        It(reward != null, "t1772 real loot generator produces unique jewel");
        if (reward != null) {
          int attachedCorrupted = 0;
          for (int sample = 0; sample < 100; sample++) {
            var list = LootDrops.Materialize(drop, new List<LootDrops.Reward> { reward }, rng);
            // A materialized reward counts only if it is a single unique, corrupted item with
            // exactly two affixes; all 100 must pass.
            if (list.Count == 1 && LootAffixes.Of(list[0]).Count == 2 && Rarity.Of(list[0]) == ItemRarity.Unique && ItemCorruption.Is(list[0])) attachedCorrupted++;
          }
          It(attachedCorrupted == 100, "t1772 materialized 100 rewards: unique, corrupted, exactly two saved affixes, no destruction: " + attachedCorrupted + "/100");
        }
      } finally {
        // Rebuilding Allocated from the snapshot and calling AfterChange recomputes progress
        // without the test node or its free keystone.
        LootDrops.Simulating = false; Jewels.TakeOut(p, node.Id); context.Allocated.Clear(); foreach (var id in originalAllocated) context.Allocated.Add(id); context.AfterChange(); UnityEngine.Random.state = oldRandom;
      }
      yield return W(0.2f);
      Line("  adminwomb1024: " + (bad == 0 ? "OK" : bad + " problem(s)")); Line("  errors: " + ErrStop());
    }
  }
}
