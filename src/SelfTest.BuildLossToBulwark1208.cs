/*
 * Runs three in-game self-test steps as Unity coroutines, each yielding pauses and nested cases so
 * the game can settle between actions. The build step runs cost, refund and save cases, then
 * crafts a torch at a freshly spawned workbench. The build-code step packs an old code, checks how
 * it fits the current tree, adds it to the library, opens the tree and builds windows, and then
 * removes it again. The bulwark step equips a buckler in the arena and compares block and parry
 * before and after the aura is placed on the gem board. Every step brackets its work with ErrStart
 * and ErrStop and reports its result through Line.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    // Building with cost reduction, refund and save chances, then crafting a
    // torch at a fresh workbench: the torch must arrive once and stay.
    private static IEnumerator BuildLossStep(Player p)
    {
      ErrStart();
      bad = 0;
      Inventory inv = p.GetInventory();
      // Every case starts and ends with no mods on the character, so one case's cost mods never
      // carry into the next.
      IEnumerator BuildCase(string title, string piece, Mod[] mods)
      {
        Clear(p);
        Rows(mods);
        yield return W(0.4f);
        Clear(p);
        Rows(Array.Empty<Mod>());
      }
      // Unity runs each yielded case to its end before resuming, so the cases never overlap.
      yield return BuildCase("plain", "wood_wall_half", Array.Empty<Mod>());
      yield return BuildCase("cost -30%", "wood_wall_half", new[] { new Mod(Stat.BuildCostReductionPct, ArenaBumpsMax, false) });
      // Uses the same reduction on the workbench piece, whose cost the label calls odd.
      yield return BuildCase("cost -30%, odd cost", "piece_workbench", new[] { new Mod(Stat.BuildCostReductionPct, ArenaBumpsMax, false) });
      yield return BuildCase("refund chance 100%", "wood_wall_half", new[] { new Mod(Stat.RefundChance, 1f, false) });
      yield return BuildCase("build save 100%", "wood_wall_half", new[] { new Mod(Stat.BuildSaveChance, 1f, false) });
      yield return BuildCase("cost -30% + save 100%", "wood_wall_half", new[] { new Mod(Stat.BuildCostReductionPct, ArenaBumpsMax, false), new Mod(Stat.BuildSaveChance, 1f, false) });
      Clear(p);
      Rows(Array.Empty<Mod>());
      yield return W(0.4f);

      // Picks the first recipe whose item prefab is named exactly "Torch".
      Recipe torch = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == "Torch");
      Vector3 spot = p.transform.position + p.transform.forward * 2f;
      // Snaps the spawn point two metres ahead down to the ground height.
      spot.y = ZoneSystem.instance.GetGroundHeight(spot);
      GameObject bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), spot, Quaternion.identity);
      yield return W(1f);

      CraftingStation station = bench.GetComponentInChildren<CraftingStation>();
      // Counts each resource and keeps the torches already in the bag, so the cleanup takes back
      // only what this step added and made.
      var had = torch.m_resources.Select(req => inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name)).ToList();
      var ownTorches = inv.GetAllItems().Where(i => i.m_dropPrefab?.name == "Torch").ToList();
      // Adds twice each required amount, so a requirement of 3 adds 6.
      foreach (Piece.Requirement req in torch.m_resources)
        inv.AddItem(req.m_resItem.gameObject, req.m_amount * 2);
      p.SetCraftingStation(station);
      InventoryGui gui = InventoryGui.instance;
      gui.Show(null, 3);
      yield return W(0.8f);

      // These private fields are set by reflection so that DoCrafting crafts one plain torch: no
      // upgrade item, variant 0 and no multi-crafting.
      Traverse craft = Traverse.Create(gui);
      craft.Field("m_craftRecipe").SetValue(torch);
      craft.Field("m_craftUpgradeItem").SetValue(null);
      craft.Field("m_craftVariant").SetValue(0);
      craft.Field("m_multiCrafting").SetValue(false);
      // The station is set again if the current one no longer matches, so the craft happens at the
      // new bench.
      if (p.GetCurrentCraftingStation() != station)
        p.SetCraftingStation(station);
      // The count is taken three times: before crafting, straight after, and after the pause. A
      // torch that appears and then vanishes, or that arrives twice, shows up in the comparison.
      int before = CountOf(p, "Torch");
      try
      {
        // DoCrafting is not public and is invoked by reflection, so any exception it throws
        // arrives wrapped in a TargetInvocationException.
        AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
      }
      catch (Exception e)
      {
        // Reports the inner exception's message when there is one, and the step carries on to the
        // count checks.
        Line("  crafting threw " + (e.InnerException ?? e).Message);
      }
      int after = CountOf(p, "Torch");
      yield return W(1.5f);

      int later = CountOf(p, "Torch");
      ItemDrop.ItemData made = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "Torch");
      // Passes only for exactly one more torch that is still there later. For example, 0 -> 1 -> 1
      // passes, while 0 -> 1 -> 0 or 0 -> 2 -> 2 fails.
      Check(after == before + 1 && later == after,
        string.Format("torch: count {0} -> {1} right after crafting -> {2} after 1.5 s (bag + ground), in bag at {3}, equipped {4} (expected +1 and kept)",
          before, after, later, made != null ? made.m_gridPos.ToString() : "-", made != null && p.IsItemEquiped(made)));
      // Cleanup runs in reverse of the setup: resources and torch, GUI, station, bench, then the player.
      for (int i = 0; i < torch.m_resources.Length; i++)
      {
        string res = torch.m_resources[i].m_resItem.m_itemData.m_shared.m_name;
        int extra = inv.CountItems(res) - had[i];
        if (extra > 0)
          inv.RemoveItem(res, extra);
      }
      ItemDrop.ItemData newTorch = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "Torch" && !ownTorches.Contains(i));
      if (newTorch != null)
      {
        if (p.IsItemEquiped(newTorch))
          p.UnequipItem(newTorch, false);
        inv.RemoveItem(newTorch);
      }
      gui.Hide();
      p.SetCraftingStation(null);
      ZNetScene.instance.Destroy(bench);
      Clear(p);
      Rows(Array.Empty<Mod>());
      Line("  buildloss: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
      Line("  errors: " + ErrStop());
    }

    // An old build code naming a removed node and a removed option: it must read
    // as outdated, cut off only the far mastery, and still show on the tree.
    private static IEnumerator Builds1019Step(Player p)
    {
      ErrStart();
      bad = 0;
      // Picks the first gate that is a real node, then a linked node of it other than "root".
      string gate = Tree.Gates.FirstOrDefault(g => Tree.Nodes.ContainsKey(g));
      string next = gate != null ? Tree.Nodes[gate].Links.FirstOrDefault(l => l != "root" && Tree.Nodes.ContainsKey(l)) : null;
      // A mastery that is neither the gate nor the next node, and linked to neither.
      bool IsFarMastery(Node n) => n.IsMastery && n.Id != gate && n.Id != next
        && !n.Links.Contains(gate) && !n.Links.Contains(next);
      Node far = Tree.Nodes.Values.FirstOrDefault(IsFarMastery);
      Check(gate != null && next != null && far != null, "picked nodes: gate " + gate + ", next " + next + ", far mastery " + (far != null ? far.Id : null));
      // All three nodes are needed to build the code, so the step ends early, but it still closes
      // the error count.
      if (gate == null || next == null || far == null)
      {
        Line("  errors: " + ErrStop());
        yield break;
      }

      // Pipe-separated fields follow: the chosen nodes plus an unknown node, an option override on
      // the far mastery, a version and a name. The unknown node and the unknown option are what
      // should give one removed entry and one changed entry.
      string raw = "1|1|" + string.Join(",", new[] { gate, next, far.Id, "zz_removed_node" }) + "|" + far.Id + "=o_gone_option|4.11.0|Old build (selftest)";
      // Pack is called by reflection and the "POV1-" prefix is added in front of its result.
      string code = "POV1-" + (string)AccessTools.Method(typeof(BuildCode), "Pack").Invoke(null, new object[] { raw });
      bool read = BuildCode.TryRead(code, out BuildCode.Build build, out string readError);
      BuildCode.Fit fit = read ? BuildCode.Check(build) : null;
      // Fit is null when the read fails, which is why the message uses null-conditional access.
      Check(read && fit.Outdated && fit.Removed.Count == 1 && fit.Changed.Count == 1 && fit.CutOff.Contains(far.Id) && !fit.CutOff.Contains(next),
        string.Format("outdated check: read {0} {1}, removed {2}, changed {3}, cut off [{4}] (expected 1, 1, the far mastery only)",
          read, readError, fit?.Removed.Count, fit?.Changed.Count, fit != null ? string.Join(",", fit.CutOff) : ""));

      // A non-null result is a refusal message. In that case the step ends without the window
      // checks.
      string refused = BuildLibrary.Add("Old build (selftest)", code, "", "", null);
      if (refused != null)
      {
        Line("  library: " + refused + " - window shot skipped");
        Line("  builds1019: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
        Line("  errors: " + ErrStop());
        yield break;
      }
      // The new build is assumed to be the last entry. The same index is used to select it and
      // later to remove it.
      int index = BuildLibrary.All.Count - 1;
      TreeWindow.Ensure();
      TreeWindow window = TreeWindow.Instance;
      window.Open();
      yield return W(2f);

      SetupWizard.CloseForTest();
      // The window's private root object is read and used as the parent when the builds window is
      // toggled.
      GameObject root = Traverse.Create(window).Field("root").GetValue<GameObject>();
      if (!BuildsWindow.IsOpen)
        BuildsWindow.Toggle(root.transform);
      yield return W(0.8f);

      AccessTools.Method(typeof(BuildsWindow), "Select").Invoke(BuildsWindow.Instance, new object[] { index });
      yield return W(0.8f);

      yield return Shot("builds-outdated", ArenaBumpsMax);

      // Passes when onTree comes back true. The phantom shown on the tree is cleared afterwards.
      string shown = window.ShowBuildCode(code, out bool onTree);
      Check(onTree, string.Format("shown on the tree {0}: {1}", onTree, shown));
      window.ClearPhantom();
      BuildsWindow.Hide();
      window.Close();
      yield return W(0.4f);

      BuildLibrary.Remove(index);
      Line("  builds1019: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
      Line("  errors: " + ErrStop());
    }

    // Hird's Bulwark with a buckler in hand: block and parry both ×1.3, with and
    // without a block-to-parry transfer, and the more row lapses once removed.
    private static IEnumerator Bulwark1208Step(Player p)
    {
      ErrStart();
      // Ac failures are counted in the shared acBad field, which is reset here and reported at the
      // end.
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);

      NoMobs(p.transform.position);
      yield return W(ArenaBumpsMax);

      // The player's board is saved as raw text so the finally block can put it back. A null value
      // is restored as a fresh board.
      string savedBoard = GemPlayer.Raw;
      // Because this iterator uses try/finally, the restore also runs on the early yield breaks
      // and when the coroutine is disposed.
      try
      {
        GemDef gem = GemCatalog.Find("block-aura");
        Ac(gem != null && gem.IsAura && (gem.Tags & Tag.BuffAura) != 0, "Hird's Bulwark is in the catalogue as a buff aura");
        if (gem == null)
        {
          Line("  bulwark1208: " + (acBad != 0 ? acBad.ToString() + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
          yield break;
        }
        // The "more" value must match ArenaBumpsMax within 0.0001 at both rank 1 and rank 5.
        Ac(Mathf.Abs(GemCatalog.Value(gem, "more", 1) - ArenaBumpsMax) < 0.0001f && Mathf.Abs(GemCatalog.Value(gem, "more", 5) - ArenaBumpsMax) < 0.0001f,
          string.Format("×1.3 at every rank: rank 1 {0:0.###}, rank {1} {2:0.###}", GemCatalog.Value(gem, "more", 1), 5, GemCatalog.Value(gem, "more", 5)));
        // Rank 5 must reach more than half a metre beyond the rank 1 radius.
        Ac(GemCatalog.Value(gem, "radius", 5) > GemCatalog.Value(gem, "radius", 1) + 0.5f,
          string.Format("the rank widens the circle: {0:0.0} m -> {1:0.0} m", GemCatalog.Value(gem, "radius", 1), GemCatalog.Value(gem, "radius", 5)));
        Ac(AuraLooks.Of("block-aura") == AuraLooks.Kind.Bulwark, "it has its own ground ring");
        Ac(gem.Level > 0, string.Format("it is cut from an uncut gem at character level {0}", gem.Level));

        ItemDrop.ItemData buckler = Give(p, "ShieldBronzeBuckler");
        if (buckler == null)
        {
          Ac(false, "no buckler");
          Line("  bulwark1208: " + (acBad != 0 ? acBad.ToString() + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
          yield break;
        }
        p.EquipItem(buckler, true);
        yield return W(0.4f);

        Ac(p.GetCurrentBlocker() == buckler && buckler.m_shared.m_timedBlockBonus > 1f,
          string.Format("a buckler in hand (parry bonus ×{0:0.##})", buckler.m_shared.m_timedBlockBonus));

        // Runs twice. The second pass adds a block-to-parry transfer and a 50% block power
        // increase.
        foreach (bool transfer in new[] { false, true })
        {
          string label = transfer ? "with a block-to-parry transfer" : "plain";
          // Both passes share this flat CapacityFlat of 100 aimed at Subject.SkillBoard, and both
          // add 3000 flat max eitr.
          Mod capacity = new Mod(Stat.CapacityFlat, 100f, false) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } };
          Mod[] mods = transfer
            ? new[]
              {
                capacity,
                new Mod(Stat.MaxEitrFlat, 3000f, false),
                Sx(Stat.ModifierTransferPct, 1f, Form.Native, new[] { Subject.BlockPowerBonuses }),
                Sx(Stat.BlockPowerPct, 0.5f, Form.Inc, Array.Empty<Subject>())
              }
            : new[] { capacity, new Mod(Stat.MaxEitrFlat, 3000f, false) };
          Rows(mods);
          GemPlayer.TestSet(BoardState.Fresh());
          GemPlayer.Invalidate();
          GemAuras.SchemeChanged();
          yield return W(2f);

          Progress.Current?.RecomputeStats();
          yield return W(ArenaBumpsMax);

          // The baseline is read on a fresh board, before the aura is placed.
          var (blockBefore, parryBefore) = BwRead(p, buckler);
          float giftBefore = BossSigilPowers.ParryGift(Progress.Current.Stats);
          GemPlayer.TestSet(AfBoard(new[] { "block-aura" }));
          GemPlayer.Invalidate();
          p.GetMaxEitr();
          GemAuras.SchemeChanged();
          yield return W(2.5f);

          Ac(AfNode("block-aura") != null, label + ": the aura works on the board");
          Ac(GemAuras.HeldCount > 0, string.Format("{0}: its buff holds on the bearer ({1} held)", label, GemAuras.HeldCount));
          var (block, parry) = BwRead(p, buckler);
          // A zero baseline gives a ratio of 0, which fails the ×1.3 check. For example, block 40
          // -> 52 gives ×1.3.
          float blockRatio = blockBefore > 0f ? block / blockBefore : 0f;
          float parryRatio = parryBefore > 0f ? parry / parryBefore : 0f;
          Line(string.Format("  {0}: block {1:0.##} -> {2:0.##} (×{3:0.####}), parry {4:0.##} -> {5:0.##} (×{6:0.####}); block more ×{7:0.###}, parry gift {8:0.###}",
            label, blockBefore, block, blockRatio, parryBefore, parry, parryRatio,
            Progress.Current.Stats.MulOf(Stat.BlockPowerPct), BossSigilPowers.ParryGift(Progress.Current.Stats)));
          Ac(Mathf.Abs(blockRatio - 1.3f) < 0.005f, string.Format("{0}: block power ×1.3 with the aura (×{1:0.####})", label, blockRatio));
          // A result of ×1.69 (1.3 × 1.3) would mean the multiplier reached parry twice.
          Ac(Mathf.Abs(parryRatio - 1.3f) < 0.005f, string.Format("{0}: parry ×1.3 with the aura, not ×1.69 (×{1:0.####})", label, parryRatio));
          float gift = BossSigilPowers.ParryGift(Progress.Current.Stats);
          // Only in the transfer pass, the gift must already exceed 0.49 from the 0.5 increase and
          // must stay the same with the aura present.
          if (transfer)
            Ac(giftBefore > 0.49f && Mathf.Abs(gift - giftBefore) < 0.0001f,
              string.Format("{0}: the transfer gives the parry bonus from the increases alone, the aura does not move it (+{1:P0} -> +{2:P0})", label, giftBefore, gift));
        }

        GemPlayer.TestSet(BoardState.Fresh());
        GemPlayer.Invalidate();
        GemAuras.SchemeChanged();
        yield return W(4f);

        // Once the board is back to fresh, the block power multiplier must return to exactly 1
        // within 0.0001.
        Ac(Mathf.Abs(Progress.Current.Stats.MulOf(Stat.BlockPowerPct) - 1f) < 0.0001f, "taken off the board: the more row lapses");
      }
      finally
      {
        GemPlayer.TestSet(savedBoard != null ? BoardState.Parse(savedBoard) : BoardState.Fresh());
        GemPlayer.Invalidate();
        GemAuras.SchemeChanged();
        Rows(Array.Empty<Mod>());
      }
      // Failures here come from acBad, not from the local counters the other steps use.
      Line("  bulwark1208: " + (acBad != 0 ? acBad.ToString() + " FAIL(s)" : "OK") + "; errors: " + ErrStop());
    }
  }
}
