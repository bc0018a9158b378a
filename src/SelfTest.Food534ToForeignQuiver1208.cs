/*
 * Two coroutine self-test steps; the caller drives each one by running the waits it yields. The
 * food step grants cooking stat rows and spawns a cooking station. It stocks ingredients and runs
 * the game's own crafting call under temporary Harmony probes. It then compares the world's
 * ItemDrops before and after to find bonus portions, reloads and picks them up, and checks their
 * stamped data both times. The quiver step checks how items are classed as quivers, and their
 * capacity, when guessed and when registered. Each step counts failures, brackets itself with
 * ErrStart/ErrStop, and puts back every global it changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gear;
using UnityEngine;
using Math = System.Math;
using Object = UnityEngine.Object;

namespace PassiveTree {
  public static partial class SelfTest {
    static IEnumerator Food534Step(Player p) {
      int bad;
      // Fail logs an ok or BAD line and counts failures in the captured local bad, so bad is set
      // to zero before any check runs.
      void Fail(bool ok, string what) { Line((ok ? "  ok  : " : "  BAD : ") + what); if (!ok) { bad++; } }
      ErrStart();
      bad = 0;
      Clear(p);
      // These rows set the values checked later: a food stamp of 0.66, a duration stamp above 0.8,
      // a non-zero freshness stamp, and an extra-meal chance of 1, which makes the craft yield a
      // bonus portion.
      Rows(new Mod(Stat.FoodCraftPct, 0.66f) { Form = Form.Inc },
        new Mod(Stat.FoodCraftDurationPct, 0.81f) { Form = Form.Inc },
        new Mod(Stat.FoodCraftNoDecay, 1) { Form = Form.Flat },
        new Mod(Stat.ExtraChance, 1) { Overs = new[]{Subject.Meal} });
      var recipe = ObjectDB.instance.m_recipes.First(r => r is not null && r.m_item != null && r.m_item.name == "OnionSoup");
      // The minimum station level is saved and lowered to 1 so the freshly spawned station
      // qualifies; it is restored during cleanup.
      int minLevel = recipe.m_minStationLevel; recipe.m_minStationLevel = 1;
      // The station is placed three units to the player's right, and the short wait gives its
      // components time to start before they are read.
      var station = UnityEngine.Object.Instantiate(recipe.m_craftingStation.gameObject, p.transform.position + p.transform.right * 3f, Quaternion.identity);
      yield return W(0.4f);
      var cooking = station.GetComponentInChildren<CraftingStation>();
      // Roof and fire checks are turned off so crafting works in open ground.
      cooking.m_craftRequireRoof = false; cooking.m_craftRequireFire = false;
      // Ten times each ingredient's per-craft amount (at least 1 of each) is added, so ingredients
      // never block the craft.
      foreach (var resource in recipe.m_resources)
        if (resource is not null && resource.m_resItem != null)
          p.GetInventory().AddItem(resource.m_resItem.name, Math.Max(1, resource.GetAmount(1)) * 10, 1, 0,
            p.GetPlayerID(), p.GetPlayerName(), false, false);
      AccessTools.Method(typeof(Player), "AddKnownRecipe").Invoke(p, new object[] { recipe });
      p.SetCraftingStation(cooking);
      var gui = InventoryGui.instance;
      gui.Hide();
      // The GUI fields are set directly so that DoCrafting makes exactly this recipe, once, as
      // variant 0, with nothing chosen in the menu.
      gui.m_craftRecipe = recipe; gui.m_craftUpgradeItem = null;
      gui.m_craftVariant = 0; gui.m_multiCrafting = false;
      bool autoPickup = Player.m_enableAutoPickup;
      // With auto-pickup off, bonus portions stay in the world as new ItemDrops that the snapshot
      // comparison can find; the old setting is restored after the pickup check.
      Player.m_enableAutoPickup = false;
      // Any drop that is missing from this snapshot later counts as output of the craft.
      var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
      Line(string.Format("  food trace before: recipe={0}, selected={1}, food={2}, extra={3}, foodPower={4}, buffs={5}",
        gui.m_craftRecipe?.name, gui.m_selectedRecipe.Recipe?.name, recipe.m_item.m_itemData.m_shared.m_food,
        Progress.Current.Stats.Get(Stat.ExtraChance, Subjects.Of(Subject.Meal).Slotted()), Progress.Current.Stats.Get(Stat.FoodCraftPct), Progress.DevAffixes.Count));
      var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)));
      Line("  food crafting postfixes: " + string.Join(";", patches.Postfixes.Select(v => v.PatchMethod.DeclaringType.FullName)));
      // The probes log what happens inside the brew postfix and in BonusDrop, and they are
      // unpatched straight after the single craft call.
      var probe = new Harmony("pov.selftest.food534");
      probe.Patch(AccessTools.Method(AccessTools.Inner(typeof(Crafting), "InventoryGui_DoCrafting_Brew"), "Postfix"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(FoodRewardProbe)));
      probe.Patch(AccessTools.Method(typeof(Gathering), nameof(Gathering.BonusDrop)), prefix: new HarmonyMethod(typeof(SelfTest), nameof(FoodDropProbe)));
      AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)).Invoke(gui, new object[] { p });
      probe.UnpatchSelf();
      Line(string.Format("  food trace after: recipe={0}, extra={1}", gui.m_craftRecipe?.name, Progress.Current.Stats.Get(Stat.ExtraChance, Subjects.Of(Subject.Meal).Slotted())));
      yield return W(3f);
      var created = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => !before.Contains(d)).ToArray();
      // Load rebuilds each drop's item data from its network object, so the checks read the stored
      // values rather than in-memory state.
      foreach (var drop in created) drop.Load();
      // Portions are the inventory items of the recipe's output, minus those whose drop prefab
      // name starts with Hud.PREFIX, plus the items of the new drops.
      var portions = p.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && (i.m_dropPrefab == null || !i.m_dropPrefab.name.StartsWith(Hud.PREFIX))).Concat(created.Select(d => d.m_itemData)).ToArray();
      foreach (var item in portions)
        Line("  food portion " + item.m_stack + " data=" + string.Join(";", item.m_customData.Select(v => v.Key + "=" + v.Value)));
      // With recipe amount 1, the total must reach 2. Every portion also needs a food stamp within
      // 0.001 of 0.66, a duration stamp above 0.8 and a freshness stamp above 0.
      Fail(created.Length > 0 && portions.Sum(i => i.m_stack) >= recipe.m_amount * 2 && portions.All(i => i.m_dropPrefab != null && Mathf.Abs(Crafting.Stamped(i, "pt.food") - 0.66f) < 0.001f && Crafting.Stamped(i, "pt.fooddur") > 0.8f && Crafting.Stamped(i, "pt.foodfresh") > 0), "t1832 native OnionSoup craft: normal and bonus portions retain all bonuses after ZDO reload, extras=" + created.Length + ", total=" + portions.Sum(i => i.m_stack));
      // Auto-pickup is off, so the drops are picked up explicitly.
      foreach (var drop in created) drop.Pickup(p);
      yield return W(0.6f);
      var picked = p.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && (i.m_dropPrefab == null || !i.m_dropPrefab.name.StartsWith(Hud.PREFIX))).ToArray();
      Fail(picked.Sum(i => i.m_stack) >= recipe.m_amount * 2 && picked.All(i => Crafting.Stamped(i, "pt.food") > 0.65f && Crafting.Stamped(i, "pt.fooddur") > 0.8f && Crafting.Stamped(i, "pt.foodfresh") > 0), "t1832 native pickup retains every cook bonus");
      Player.m_enableAutoPickup = autoPickup;
      // Destroyed Unity objects compare equal to null, so the check skips drops that are already
      // gone.
      foreach (var drop in created) if (drop != null) ZNetScene.instance.Destroy(drop.gameObject);
      gui.m_craftRecipe = null; recipe.m_minStationLevel = minLevel;
      p.SetCraftingStation(null);
      ZNetScene.instance.Destroy(station);
      Clear(p);
      Rows();
      Line("  food534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }

    // The two probes only log; Harmony hands them the patched methods' arguments by name or index.
    static void FoodRewardProbe(InventoryGui __0, Player __1, int __2) {
      Recipe recipe = __0.m_craftRecipe;
      ItemDrop.ItemData.SharedData shared = recipe?.m_item?.m_itemData?.m_shared;
      int count = __1.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == shared?.m_name).Sum(i => i.m_stack);
      Line($"  food reward probe: recipe={recipe?.name}, amount={recipe?.m_amount}, food={shared?.m_food}, count before={__2}, after={count}, extra={Progress.Current.Stats.Get(Stat.ExtraChance, Subjects.Of(Subject.Meal).Slotted())}");
    }

    static void FoodDropProbe(Player p, GameObject prefab, int amount, ItemDrop.ItemData template) {
      Line($"  food bonus scheduled: prefab={prefab?.name}, amount={amount}, template food={Crafting.Stamped(template, "pt.food")}, pickupRange={p.m_autoPickupRange}");
    }

    static IEnumerator ForeignQuiver1208Step(Player p) {
      ErrStart();
      acBad = 0;
      Clear(p);
      yield return W(ArenaBumpsMax);
      var inventory = p.GetInventory();
      var fq = FqItem("ZzTestQuiverLeather", "$item_zz_test_quiver");
      var backStrap = FqItem("ZzTestBackStrap", "$item_zz_strap");
      var quiverTwo = FqItem("ZzTestQuiverTwo", "Test Quiver Two");
      var belt = ObjectDB.instance.GetItemPrefab("BeltStrength").GetComponent<ItemDrop>().m_itemData;
      try {
        // An unregistered item named as a quiver is expected to be guessed at 3 arrow cells,
        // accepted by the quiver slot, and not treated as a belt.
        Ac(EquipmentApi.Capacity(fq, false) == 3 && State.Accepts(Slot.Quiver, fq) && !State.IsBelt(fq),
          $"an unregistered Utility item named a quiver: {EquipmentApi.Capacity(fq, false)} arrow cells, quiver cell accepts it, not a belt");
        Ac(EquipmentApi.Capacity(backStrap, false) == 0 && !State.Accepts(Slot.Quiver, backStrap),
          "a Utility item with no «quiver» in its names is not one");
        Ac(EquipmentApi.Capacity(belt, false) == 0 && State.IsBelt(belt), "Megingjord stays a belt");
        inventory.AddItem(fq);
        yield return W(0.2f);
        bool put = Selnotix.Api.Equipment.Put(p, "quiver", fq);
        yield return W(2.5f);
        Ac(put && p.IsItemEquiped(fq) && State.Item(p, Slot.Quiver) == fq && State.ArrowCount(p) == 3,
          $"worn into the quiver cell the game's way: put {put}, equipped {p.IsItemEquiped(fq)}, arrow cells {State.ArrowCount(p)}");
        // Registering 1 cell must override the guessed 3, and the worn item's arrow count must
        // follow it down to 1.
        bool reg = Selnotix.Api.Equipment.RegisterQuiver("ZzTestQuiverLeather", 1);
        yield return W(0.2f);
        Ac(reg && EquipmentApi.Capacity(fq, false) == 1 && State.ArrowCount(p) == 1,
          $"registered with 1 cell: the registration wins ({EquipmentApi.Capacity(fq, false)}, arrow cells {State.ArrowCount(p)})");
        Ac(Selnotix.Api.Equipment.RegisterQuiver("ZzTestBackStrap", 2) && EquipmentApi.Capacity(backStrap, false) == 2
          && Selnotix.Api.Equipment.QuiverCells(backStrap) == 2,
          "a registered quiver needs no «quiver» in its name: 2 cells");
        // A registration asking for 5 cells must return false.
        Ac(!Selnotix.Api.Equipment.RegisterQuiver("ZzBad", 5), "a registration with 5 cells is refused (false, logged)");
        Ac(Selnotix.Api.Pov.Has("equipment.quivers"), "feature equipment.quivers");
        Selnotix.Api.Equipment.TakeOut(p, "quiver");
        yield return W(2f);
        Ac(!p.IsItemEquiped(fq), "taken off");
        // The guess setting is switched off only for the one check, and the inner finally restores
        // it even if that check throws.
        bool guess = Module.GuessQuivers.Value;
        Module.GuessQuivers.Value = false;
        try {
          Ac(EquipmentApi.Capacity(quiverTwo, false) == 0, "guess off in the config: an unregistered quiver is not taken");
        } finally {
          Module.GuessQuivers.Value = guess;
        }
      } finally {
        // This cleanup also runs if the coroutine is stopped or throws: it removes the
        // registrations, unequips and removes the test item, and destroys the test items' drop
        // prefabs.
        EquipmentApi.Quivers.Remove("ZzTestQuiverLeather"); EquipmentApi.Quivers.Remove("ZzTestBackStrap");
        if (p.IsItemEquiped(fq)) { p.UnequipItem(fq, false); }
        if (inventory.ContainsItem(fq)) { inventory.RemoveItem(fq); }
        foreach (var stand in new[] { fq, backStrap, quiverTwo }) {
          if (stand?.m_dropPrefab) { Object.Destroy(stand.m_dropPrefab); }
        }
      }
      Clear(p);
      Line("  foreignquiver1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
  }
}
