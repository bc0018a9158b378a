/*
 * Runs as a coroutine that drives a live player through a scripted scenario, logging each check
 * through Line and counting failures in a local tally. It waits for the tree's node count to
 * settle, keys and sockets the jewel, makes sure a path is chosen and opens its start, then
 * allocates two nodes in the free area. It then forgets and reloads the progress twice, once
 * normally and once one point over budget, reading RecomputeCount before and after each reload.
 * Finally it kills the player, waits for a new local player and undoes its allocations. ErrStart
 * and ErrStop bracket the run, and the single early exit also calls ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Source;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace PassiveTree;

public static partial class SelfTest
{
  private static IEnumerator T1273Step(Player p)
  {
    ErrStart();
    int bad = 0;

    // Both outcomes are logged and a failure only raises the tally, so a failed check never stops
    // the run.
    void Check(bool ok, string what)
    {
      if (!ok) bad++;
      Line((ok ? "  ok " : "  FAIL ") + what);
    }

    int lastNodes = -1;
    float stable = 0, total = 0;
    // Polls every half second until the node count has stayed unchanged for 6 s or 60 s have
    // passed. A change resets the stable time, so the count must hold for twelve polls in a row.
    while (total < 60 && stable < 6)
    {
      yield return new WaitForSecondsRealtime(0.5f);
      int n = Tree.Nodes.Count;
      if (n != lastNodes)
      {
        lastNodes = n;
        stable = 0;
      }
      else stable += 0.5f;
      total += 0.5f;
    }

    Progress pr = Progress.Current;
    Line($"  dev mode {WebConfig.Dev}, show empty nodes {Plugin.ShowEmptyNodes.Value}, death XP loss {Plugin.DeathXpLossPct.Value}");
    // the whisper is keyed to the keystone with the most empty nodes in reach, levitation preferred
    ItemDrop.ItemData whisper = Give(p, "PT_Jewel_WhisperOfNiflheim");
    if (whisper is null)
    {
      Line("  ! no Whisper of Niflheim");
      Line("  errors: " + ErrStop());
      yield break;
    }

    {
      int radius = Jewels.RadiusOf(Jewels.Gem.Of(whisper));
      Node best = null;
      int bestScore = -1;
      foreach (Node k in Tree.Nodes.Values)
      {
        if (k.Size != NodeSize.Keystone || k.Broken || k.Empty) continue;
        // The small tolerance lets nodes lying exactly on the radius edge count despite float
        // rounding.
        int score = Tree.Nodes.Values.Count(n => (n.Empty || n.Broken) & Vector2.Distance(n.Position, k.Position) <= radius + 1e-3f);
        // A name match adds 100000, far above any real count, so a matching keystone wins whenever
        // one exists. The log takes the remainder to show the true count, for example 100007 %
        // 100000 = 7.
        if ((k.Name ?? "").IndexOf("evitat", StringComparison.OrdinalIgnoreCase) >= 0 || (k.Name ?? "").Contains("Левитац"))
          score += 100000;
        if (score > bestScore)
        {
          bestScore = score;
          best = k;
        }
      }

      // When no keystone qualifies, best stays null and the jewel gets no affix.
      if (best is not null)
        whisper.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled>
        {
          new() { Id = LootAffixes.JewelFreeAround.Id, Value = 0, Ref = best.Id }
        });
      Line($"  whisper key {best?.Id} '{best?.Name}', radius {radius}, empty nodes in it {bestScore % 100000}");
    }
    // The lowest-id socket is allocated directly so the jewel has a place to go.
    Node socket = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).First();
    pr.Allocated.Add(socket.Id);
    // socket the whisper before opening the area, same as a player
    Jewels.Gem whisperGem = Jewels.Gem.Of(whisper);
    // The gem is read before the item leaves the inventory, and AfterSocketChange runs only after
    // Place.
    p.GetInventory().RemoveItem(whisper);
    Jewels.Place(p, socket.Id, whisperGem);
    JewelReveal.AfterSocketChange();

    // free-allocate area the whisper reaches
    TreeAreas.Area area = TreeAreas.All(pr).FirstOrDefault(a => a.FreeAllocate);

    // a path must be chosen; the current one is kept if there is one
    string prevPath = TreePaths.Chosen?.Key;
    // After choosing a path it waits ArenaBumpsMax and re-reads Progress.Current, because the
    // earlier pr may no longer be the current progress.
    if (TreePaths.Chosen == null)
    {
      TreePaths.Choose(TreePaths.All[0]);
      yield return new WaitForSecondsRealtime(ArenaBumpsMax);
      pr = Progress.Current;
    }

    // open the start through the path's gate, a bonus point for each try
    List<string> startGates = new();
    // Makes up to three tries while no gate is taken. It first looks for a node within 8 units of
    // the gate whose location sorts no later than the gate's and that passes the area, gate and
    // path rules. Failing that, it grants a point and drops the gate and path rules. Each try then
    // adds one more point before allocating, so a single try can cost two points.
    for (int g = 0; g < 3 && pr.GatesTaken == 0; g++)
    {
      string shallow = TreePaths.GateOf(TreePaths.Chosen);
      Node gate = Tree.Nodes.Values.Where(n => Vector2.Distance(n.Position, TreePaths.Position(shallow)) <= 8 && String.CompareOrdinal(LocationOf(n.Id), LocationOf(shallow)) <= 0 && TreeAreas.FreeAllocatable(pr, n) && !pr.GateBlocked(n.Id) &&
                                                      TreePaths.Allows(pr, n))
        .OrderBy(n => n.Id).FirstOrDefault();
      if (gate is null)
      {
        pr.BonusPoints++;
        gate = Tree.Nodes.Values.Where(n => Vector2.Distance(n.Position, TreePaths.Position(shallow)) <= 8 && String.CompareOrdinal(LocationOf(n.Id), LocationOf(shallow)) <= 0 && TreeAreas.FreeAllocatable(pr, n))
          .OrderBy(n => n.Id).FirstOrDefault();
      }
      if (gate is null) break;
      pr.BonusPoints++;
      if (pr.Allocate(gate.Id))
        startGates.Add(gate.Id);
    }
    Line($"  path {TreePaths.Chosen?.Key} (was {prevPath ?? AgNone}), start opened via [{String.Join(",", startGates)}], gates taken {pr.GatesTaken}");

    // two nodes inside the free-allocate area without walking to it
    List<string> allowed = new();
    if (area is not null)
    {
      // The area is read again after the gate allocations, falling back to the earlier one. Two
      // bonus points pay for the two nodes, taken in id order, skipping masteries.
      area = TreeAreas.All(pr).FirstOrDefault(a => a.FreeAllocate) ?? area;
      pr.BonusPoints += 2;
      foreach (Node n in TreeAreas.Members(area).OrderBy(n => n.Id))
      {
        if (allowed.Count >= 2) break;
        if (pr.Allocated.Contains(n.Id) || n.Size == NodeSize.Mastery || !pr.CanAllocate(n.Id)) continue;
        if (pr.Allocate(n.Id))
          allowed.Add(n.Id);
      }
    }
    // Logs up to three unallocated members with each condition that can block them.
    if (area is not null && allowed.Count < 2)
    {
      foreach (Node n in TreeAreas.Members(area).Where(n => !pr.Allocated.Contains(n.Id)).Take(3))
        Line($"  why not {n.Id} ({n.Size}): free allocatable {TreeAreas.FreeAllocatable(pr, n)}, path allows {TreePaths.Allows(pr, n)}, gate blocked {pr.GateBlocked(n.Id)}, points {pr.AvailablePoints}, broken {n.Broken}");
    }
    Check(area is not null && allowed.Count == 2, $"t1273 whisper socketed in {socket.Id}, area {area is not null}, nodes allocated in it: {allowed.Count} [{string.Join(",", allowed)}] (expected 2)");
    // Saves the progress so the reload below reads it back.
    pr.WriteTo();

    // reload the progress with the jewel socketed
    int base3 = Progress.RecomputeCount;
    int frames = Time.frameCount;
    Progress.Forget(p);
    Progress re = Progress.Get(p);
    int recomputes = Progress.RecomputeCount - base3;
    yield return new WaitForSecondsRealtime(1f);

    // re != pr confirms the reload built a new object.
    Check(re != null && re != pr && allowed.All(re.Allocated.Contains) && Jewels.Zones(re).Count > 0 && recomputes <= 50 && Time.frameCount > frames,
      $"t1273 reload with the jewel socketed: new progress {re != null && re != pr}, nodes kept {allowed.Count(id => re?.Allocated.Contains(id) == true)}/2, whisper area {(re != null ? Jewels.Zones(re).Count : -1)}, recomputes {recomputes} (expected <= 50), frames advance {Time.frameCount > frames}");

    // a character one point over its budget is trimmed on load
    {
      // SettleAt is zeroed only for this reload. Dropping one bonus point before saving leaves the
      // stored allocation one point over budget.
      float settleAt = Progress.SettleAt;
      Progress.SettleAt = 0;
      re.BonusPoints--;
      re.WriteTo();
      int baseBudget = Progress.RecomputeCount;
      Progress.Forget(p);
      Progress overBudget = Progress.Get(p);
      int recomputesBudget = Progress.RecomputeCount - baseBudget;
      Progress.SettleAt = settleAt;
      Check(overBudget is not null && recomputesBudget <= 50, $"t1273 reload over budget by one point: loaded {overBudget is not null}, trimmed {overBudget?.TrimmedByBudget}, recomputes {recomputesBudget} (expected <= 50)");
      // Restoring the point and re-allocating any trimmed node lets the death test expect both
      // nodes.
      overBudget.BonusPoints++;
      overBudget.AfterChange();
      pr = overBudget;
      foreach (string id in allowed)
        if (!pr.Allocated.Contains(id))
          pr.Allocate(id);
    }

    // kill the player and wait for the respawn
    LetDie = true;
    Player dying = p;
    // God mode is turned off so the huge hit can kill. If the player is still alive after 3 s,
    // OnDeath is called directly.
    p.SetGodMode(false);
    int base4 = Progress.RecomputeCount;
    p.Damage(new HitData { m_point = p.transform.position, m_dir = Vector3.down, m_damage = { m_damage = 1e9f } });
    float t = 0;
    while (t < 3f && !p.IsDead())
    {
      yield return new WaitForSecondsRealtime(0.25f);
      t += 0.25f;
    }

    bool died = p.IsDead();
    if (!died)
    {
      Line("  damage did not kill, calling OnDeath");
      try
      {
        p.OnDeath();
        died = true;
      }
      catch (Exception e)
      {
        Line("  OnDeath threw " + e.Message);
      }
    }

    Line("  died " + died);
    Player respawned = null;
    t = 0;
    // Waits up to 90 s for a local player that differs by reference from the one that died.
    while (t < 90f)
    {
      yield return new WaitForSecondsRealtime(0.5f);
      Player cand = Player.m_localPlayer;
      if (cand != null && !ReferenceEquals(cand, dying))
      {
        respawned = cand;
        break;
      }

      t += 0.5f;
    }

    // The check requires more than 10 frames during the 5 s wait and at most 50 recomputes from
    // the hit onward.
    int respawnDir = Time.frameCount;
    yield return new WaitForSecondsRealtime(5);
    int afterSpawn = Progress.RecomputeCount - base4;
    // Peek may return null for the new player, so Current is used instead.
    Progress rePr = respawned == null ? null : (Progress.Peek(respawned) ?? Progress.Current);
    Check(respawned != null && !respawned.IsDead() && Time.frameCount > respawnDir + 10 && rePr is not null && afterSpawn <= 50,
      $"t1273 respawn: new player {respawned != null}, alive {respawned != null && !respawned.IsDead()}, frames advance {Time.frameCount - respawnDir}, progress {rePr is not null}, whisper area {(rePr is not null ? Jewels.Zones(rePr).Count : -1)}, nodes kept {allowed.Count(id => rePr?.Allocated.Contains(id) == true)}/2, level {rePr?.Level}, recomputes from death to 5 s after spawn {afterSpawn} (expected alive, <= 50)");

    // Cleanup runs only after a respawn. The path is reset only if the test chose it, and
    // AfterChange runs once after all removals.
    if (respawned != null)
    {
      Progress c = Progress.Current;
      foreach (string id in allowed) c.Allocated.Remove(id);
      foreach (string id in startGates) c.Allocated.Remove(id);
      if (prevPath is null) TreePaths.Reset();
      Jewels.TakeOut(respawned, socket.Id);
      c.Allocated.Remove(socket.Id);
      c.AfterChange();
    }

    Line("  t1273: " + (bad == 0 ? "OK" : bad + " problem(s)"));
    Line("  errors: " + ErrStop());
  }
}
