/*
 * Runs one coroutine self-test step on the local player and logs a line per check, counting
 * failures through the local OK helper. Each block starts from Clear and Rows, builds real game
 * objects (jewels, a cauldron, a cooking fire, a rune carver, a staff, raw ZDOs), and waits on W
 * so spawned objects can start up before they are read. Every block destroys what it spawned
 * before the next one runs. ErrStart must come first and ErrStop last, because the final line
 * reports the errors captured between them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    /// <summary>
    /// Yields W waits between steps, so it has to be driven as a coroutine rather than called
    /// directly.
    /// </summary>
    static IEnumerator Tasks533Step(Player p)
    {
      ErrStart();
      var bad = 0;
      // A failure is counted only when result is false, but the message is logged either way, so
      // every check shows in the output.
      void OK(bool result, string message) { if (!result) bad++; Line(message); }

      Clear(p); Rows();
      p.SetGodMode(true);
      foreach (var id in new[] {"PT_Jewel_TrailOfTheFirstAntler", "PT_Jewel_DeadCrownFlesh"}) {
        var item = GiveRaw(p, id);
        if (item == null) { OK(false, id + " unavailable"); continue; }
        item.m_customData.Remove("pt.unid");
        // The fingerprint keeps affix Id and Ref but not Value, so numbers may change while
        // identities stay the same; two affixes give a string such as "A@x;B@y".
        var original = string.Join(";", LootAffixes.Of(item).Select(r => r.Id + "@" + r.Ref));
        var same = true;
        var applied = 0;
        // Because of &=, same stays true only if none of the 400 attempts changes the fingerprint.
        for (var i = 0; i < 400; i++) {
          if (PassiveTree.Loot.RuneActions.Apply("PT_GreatRuneOfFate", item, out var ignoredFailure, out var ignoredSuccess)) applied++;
          same &= original == string.Join(";", LootAffixes.Of(item).Select(r => r.Id + "@" + r.Ref));
        }
        // The Crown jewel passes even when no attempt applied, but the Trail jewel needs at least
        // one successful Fate.
        OK(same && (id.Contains("Crown") || applied > 0), "t1776 " + id + ": 400 Fate attempts, same affix identities, applied " + applied);
        // First() throws if the jewel has no affixes, so both jewels must roll at least one.
        var trailRange = LootAffixes.Of(item).First();
        var displayed = LootAffixes.Describe(item, trailRange, true);
        if (id.Contains("Trail"))
          OK(displayed.Contains("#FFFFFF"), "t1778 current pool range: " + displayed);
        p.GetInventory().RemoveItem(item);
      }
      var legacy = GiveRaw(p, "PT_Jewel_TrailOfTheFirstAntler");
      if (legacy == null) OK(false, "PT_Jewel_TrailOfTheFirstAntler unavailable");
      else {
      legacy.m_customData.Remove("pt.unid");
      legacy.m_customData.Remove("pt.jewel.balance532");
      // Builds the legacy state by hand: no balance marker and a single PathStat affix with value
      // 4 on MaxHealthFlat.
      legacy.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> { new LootAffixes.Rolled { Id = LootAffixes.PathStat.Id, Ref = "MaxHealthFlat|Native|", Value = 4f } });
      var oldOriginal = legacy.m_customData["pt.loot"];
      var originalDisplay = LootAffixes.Describe(legacy, LootAffixes.Of(legacy)[0], true);
      // Reading the legacy flag and describing the range must leave the encoded pt.loot string
      // exactly as written, and the text must show the stored 4.
      OK(LootAffixes.Legacy(legacy) && originalDisplay.Contains("4") && legacy.m_customData["pt.loot"] == oldOriginal, "t1776/1778 legacy marker and original range read without mutation");
      var fate = PassiveTree.Loot.RuneActions.Apply("PT_GreatRuneOfFate", legacy, out var again, out var oldSlot);
      // After an explicit Fate, the legacy flag must be gone and the gem's limit must read 2.
      OK(fate && !LootAffixes.Legacy(legacy) && Jewels.LimitFor(Jewels.Gem.Of(legacy)) == 2, "t1776 explicit Fate updates legacy Trail and its rules");
      }

      Clear(p); Rows();
      var dura = GiveRaw(p, "CrossbowArbalest") ?? GiveRaw(p, "Bow");
      // ItemAffixes.Invalidate follows each pt.dur edit, so both checks below read the current
      // entry.
      dura.m_crafterID = p.GetPlayerID(); dura.m_customData.Remove("pt.dur"); ItemAffixes.Invalidate(dura);
      // With no pt.dur entry, a self-crafted bow must show zero maker durability and no tooltip
      // mark.
      OK(Crafting.MakersDurability(dura) == 0 && !PassiveTree.UI.ItemTooltip.MarkProbe(dura).Any(), "t1783 shared durability increase gives no maker mark");
      dura.m_customData["pt.dur"] = "0.2"; ItemAffixes.Invalidate(dura);
      // The stored "0.2" must read back as 0.2, within a tolerance of 0.001.
      OK(Mathf.Abs(Crafting.MakersDurability(dura) - .2f) < .001f && PassiveTree.UI.ItemTooltip.MarkProbe(dura).Any(), "t1783 real +20% maker stamp retained");
      // One deterministic real craft.
      Clear(p); Rows();
      // Picks the first enabled food recipe made at a cauldron that needs station level 1 or less.
      var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
        r != null && r.m_enabled && r.m_item != null && r.m_item.m_itemData.m_shared.m_food > 0 &&
        r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_cauldron" && r.m_minStationLevel <= 1);
      if (recipe == null) OK(false, "t1798 no cauldron recipe");
      else {
        var cs = UnityEngine.Object.Instantiate(recipe.m_craftingStation.gameObject, p.transform.position + p.transform.right * 2f, Quaternion.identity);
        yield return W(.5f);
        var csc = cs.GetComponentInChildren<CraftingStation>();
        // Turning off the roof and fire needs lets the test craft in open ground.
        csc.m_craftRequireRoof = false; csc.m_craftRequireFire = false;
        // ExtraChance 1 on meals means one extra output per craft, so the check below needs at
        // least twice the recipe amount; an amount of 1 needs 2 portions.
        Rows(new Mod(Stat.FoodCraftPct, .66f) { Form = Form.Inc }, new Mod(Stat.FoodCraftDurationPct, .25f) { Form = Form.Inc }, new Mod(Stat.FoodCraftNoDecay, 1f) { Form = Form.Flat }, new Mod(Stat.ExtraChance, 1f) { Overs = new Subject[] { Subject.Meal } });
        yield return W(.4f);
        // Adds ten times each requirement, and at least 10, so missing materials cannot block the
        // craft.
        foreach (var req in recipe.m_resources)
          if (req?.m_resItem != null)
            p.GetInventory().AddItem(req.m_resItem.name, Mathf.Max(1, req.GetAmount(1)) * 10, 1, 0, p.GetPlayerID(), p.GetPlayerName());
        // AddKnownRecipe is not public, so it is called through reflection to make the recipe
        // known.
        AccessTools.Method(typeof(Player), "AddKnownRecipe").Invoke(p, new object[] { recipe });
        var gui = InventoryGui.instance; gui.Hide(); p.SetCraftingStation(csc);
        gui.m_craftVariant = 0; gui.m_craftRecipe = recipe; gui.m_craftUpgradeItem = null; gui.m_multiCrafting = false;
        // Drops that already exist are recorded so that only drops spawned by the craft are
        // counted.
        var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        Line("  t1798 recipe " + recipe.name + ", station " + csc.GetLevel(true) + " / " + recipe.GetRequiredStationLevel(1) + ", requirements " + p.HaveRequirements(recipe, false, 1) + ", capacity " + p.GetInventory().CanAddItem(recipe.m_item.m_itemData, recipe.m_amount));
        // Runs the game's own crafting path through reflection, then waits 3 seconds for the
        // results.
        AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
        yield return W(3f);
        var created = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => !before.Contains(d) && d.name.StartsWith(recipe.m_item.name)).ToArray();
        // Counts matching inventory stacks plus new ground drops, so output that spills out of the
        // inventory still counts.
        var items = p.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name).Concat(created.Select(d => d.m_itemData)).ToArray();
        var actualTotal = items.Sum(i => i.m_stack);
        // Every counted item's credit id must equal the player ID plus 533.
        var actualMaker = actualTotal >= recipe.m_amount * 2 && items.All(i => i.m_crafterID == p.GetPlayerID() + 533L);
        OK(actualMaker, "t1798 extra chance: " + Progress.Current.Stats.Get(Stat.ExtraChance, Subjects.Of(Subject.Meal).Slotted()) + ", actual crafting: regular stacks " + items.Length + ", total portions " + actualTotal + ", extra native drops " + created.Length + ", maker bonuses equal " + actualMaker);
        foreach (var d in created) ZNetScene.instance.Destroy(d.gameObject);
        gui.m_craftRecipe = null; p.SetCraftingStation(null);
        ZNetScene.instance.Destroy(cs);
        Clear(p); Rows();
      }
      Clear(p); Rows();
      yield return W(.2f);

      var cookPrefab = ZNetScene.instance.GetPrefab("piece_cookingstation");
      if (cookPrefab == null) OK(false, "t1798 no cooking fire prefab");
      else {
        var cook = UnityEngine.Object.Instantiate(cookPrefab, p.transform.position + p.transform.right * 1.5f, Quaternion.identity);
        yield return W(.5f);
        var cs2 = cook.GetComponentInChildren<CookingStation>();
        for (var pass = 0; pass < 2; pass++) {
          // Stamps the bonuses, then overwrites the station's ZDO maker id with the player ID plus
          // 533 and a different name, so credit points away from the local player.
          Credit.Stamp(cs2.m_nview, p, ("food", .66f), ("fooddur", .25f), ("fresh", 1f), ("extra", 1f));
          var maker = p.GetPlayerID() + 533L;
          var zo = cs2.m_nview.GetZDO();
          zo.Set("pt.by.id", maker);
          zo.Set("pt.by", "RemoteCook533");
          var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
          // Pass 0 spawns 1 unit ahead and pass 1 spawns 10 units ahead; the messages call them
          // deferred local and immediate remote.
          var pos = p.transform.position + p.transform.forward * (pass == 0 ? 1f : 10f);
          AccessTools.Method(typeof(CookingStation), "SpawnItem").Invoke(cs2, new object[] { "CookedMeat", 0, pos, false });
          yield return W(2f);
          var created = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => !before.Contains(d) && d.name.StartsWith("CookedMeat")).ToArray();
          var items = p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == "CookedMeat").Concat(created.Select(d => d.m_itemData)).ToArray();
          // Each pass must give exactly 2 portions, one spawn plus the extra, all credited to the
          // stamped maker id.
          var retained = items.Sum(i => i.m_stack) == 2 && items.All(i => i.m_crafterID == maker);
          OK(retained, "t1798 cooking fire, " + (pass == 0 ? "deferred local bonus" : "immediate remote bonus") + ", portions=" + items.Sum(i => i.m_stack) + ", station maker bonuses retained=" + retained);
          foreach (var d in created) ZNetScene.instance.Destroy(d.gameObject);
          Clear(p); Rows();
        }
        ZNetScene.instance.Destroy(cook);
      }

      var sword = GiveRaw(p, "SwordBronze");
      Rarity.Set(sword, ItemRarity.Magic);
      sword.m_gridPos = new Vector2i(2, 2);
      // Brands a Magic bronze sword placed at grid 2,2; asc and reason go into the check message.
      var asc = PassiveTree.Loot.RuneActions.Apply("PT_BrandElder", sword, out var reason, out var brandIgnored);
      var rc = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"), p.transform.position + p.transform.forward * 1.5f, Quaternion.identity);
      yield return W(.6f);
      var rcStation = rc.GetComponentInChildren<CraftingStation>();
      rcStation.m_craftRequireRoof = false; rcStation.m_craftRequireFire = false;
      p.SetCraftingStation(rcStation);
      InventoryGui.instance.Show(null, 3);
      yield return W(.7f);
      // The station is set and the inventory shown a second time after the wait, then the crafting
      // panel is refreshed and one frame passes before the tab is read.
      p.SetCraftingStation(rcStation);
      InventoryGui.instance.Show(null, 3);
      InventoryGui.instance.UpdateCraftingPanel(false);
      yield return null;
      Line("  t1802 station=" + rcStation?.m_name + ", rune=" + RuneCarverTable.Is(rcStation) + ", tab active=" + CraftSalvage.Tab?.gameObject.activeInHierarchy + ", inventory=" + InventoryGui.IsVisible());
      var tab = CraftSalvage.TestOpenTab();
      // UpdateRecipeList runs through reflection with an empty list, so the rows checked below are
      // built from the open salvage tab.
      AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList").Invoke(InventoryGui.instance, new object[] { new List<Recipe>() });
      // The sword must appear as a row in the real disenchant list and the brand must have
      // applied.
      OK(asc && InventoryGui.instance.m_availableRecipes.Any(r => r.ItemData == sword),
        "t1802 ascended Magic sword visible in actual disenchant list: asc=" + asc + " reason=" + reason + ", tab=" + tab + ", can=" + PassiveTree.Loot.Disenchant.Can(sword) + ", rows=" + InventoryGui.instance.m_availableRecipes.Count);
      // Resets the non-public static salvaging flag before hiding the inventory.
      AccessTools.Field(typeof(CraftSalvage), "salvaging").SetValue(null, false);
      InventoryGui.instance.Hide();
      p.SetCraftingStation(null);
      ZNetScene.instance.Destroy(rc);
      Clear(p);
      // Adds 1000 flat max eitr, and area is bumped only while the full-eitr condition holds.
      Rows(new Mod(Stat.MaxEitrFlat, 1000f) { Form = Form.Flat }, new Mod(Stat.AreaPct, ArenaBumpsMax) { Gates = new[] { new Gate(Condition.FullEitr, 0f) } });
      var staff = GiveRaw(p, "StaffFireball");
      p.EquipItem(staff, true);
      yield return W(.8f);

      Effects.RecomputeFood(p);
      // Very large adds fill eitr and stamina to their maximum before the cast.
      p.AddEitr(99999f);
      p.AddStamina(99999f);
      Line("  t1799 before cast: equipped=" + p.IsItemEquiped(staff) + ", eitr=" + p.GetEitr() + "/" + p.GetMaxEitr() + ", station=" + (p.GetCurrentCraftingStation() != null) + ", intro=" + p.InIntro() + ", attack=" + p.InAttack());
      var started = p.StartAttack(null, false);
      // Polls every 0.05 seconds, for up to 0.8 seconds, until the attack animation starts.
      for (var waited = 0f; waited < .8f && !p.InAttack(); waited += .05f)
        yield return W(.05f);
      Line("  t1799 animation active=" + p.InAttack() + ", snapshot before spending=" + ActionStart.Eitr);
      // Spending 100 eitr after the start must not clear the snapshot taken when the action began,
      // while a second StartAttack during the animation must fail.
      p.UseEitr(100f);
      var blocked = p.StartAttack(null, false);
      Conditions.Invalidate();
      // The area factor must go above 1.29, which shows the gated bump used the snapshot rather
      // than the current eitr.
      OK(started && !blocked && ActionStart.Eitr && Conditions.Active(new Gate(Condition.FullEitr, 0f)) && Blasts.AreaFactor(Progress.Current.Stats) > 1.29f,
        "t1799 full-eitr cast: started=" + started + ", blocked result=" + blocked + ", snapshot=" + ActionStart.Eitr + ", condition=" + Conditions.Active(new Gate(Condition.FullEitr, 0f)) + ", area=" + Blasts.AreaFactor(Progress.Current.Stats));
      yield return W(3f);

      p.UnequipItem(staff, false);
      Clear(p); Rows();
      var zdos = ZDOMan.instance;
      var scene = ZNetScene.instance;
      var spot = p.transform.position + Vector3.up * 2f;
      // Makes three ZDOs at one spot: a non-persistent shield effect, a persistent copy of it, and
      // a non-persistent Wood object.
      var orphan = zdos.CreateNewZDO(spot, "vfx_StaffShield".GetStableHashCode());
      orphan.SetPrefab("vfx_StaffShield".GetStableHashCode());
      orphan.Persistent = false;
      var kept = zdos.CreateNewZDO(spot, "vfx_StaffShield".GetStableHashCode());
      kept.SetPrefab("vfx_StaffShield".GetStableHashCode());
      kept.Persistent = true;
      var unknown = zdos.CreateNewZDO(spot, "Wood".GetStableHashCode());
      unknown.SetPrefab("Wood".GetStableHashCode());
      unknown.Persistent = false;
      // Each ZDO is registered with a null instance, so no game object backs any of them.
      scene.m_instances[orphan] = null;
      scene.m_instances[kept] = null;
      scene.m_instances[unknown] = null;
      var orphanId = orphan.m_uid;
      var keptId = kept.m_uid;
      var unknownId = unknown.m_uid;
      Line("  t1800 orphan owner=" + orphan.IsOwner() + ", persistent=" + orphan.Persistent + ", valid=" + orphan.IsValid());
      var teleported = p.TeleportTo(p.transform.position + p.transform.forward * 2f, p.transform.rotation, true);
      // Waits up to 2 seconds, calling IsAreaReady every 0.1 seconds, until the orphan ZDO is
      // gone.
      for (var waited = 0f; waited < 2f && zdos.GetZDO(orphanId) != null; waited += .1f) {
        scene.IsAreaReady(spot);
        yield return W(.1f);
      }
      // Only the non-persistent effect may be removed; the persistent copy and the Wood object
      // must stay.
      OK(zdos.GetZDO(orphanId) == null && zdos.GetZDO(keptId) != null && zdos.GetZDO(unknownId) != null,
        "t1800 orphan=" + (zdos.GetZDO(orphanId) != null) + ", persistent=" + (zdos.GetZDO(keptId) != null) + ", unknown=" + (zdos.GetZDO(unknownId) != null));
      if (zdos.GetZDO(keptId) != null) zdos.DestroyZDO(zdos.GetZDO(keptId));
      if (zdos.GetZDO(unknownId) != null) zdos.DestroyZDO(zdos.GetZDO(unknownId));
      // SendDestroyed is not public and runs through reflection after the two leftover ZDOs are
      // destroyed.
      AccessTools.Method(typeof(ZDOMan), "SendDestroyed").Invoke(zdos, null);
      // Waits in 0.2-second steps, for up to GbClear seconds, for the teleport to finish.
      for (var waited = 0f; waited < GbClear && p.IsTeleporting(); waited += .2f)
        yield return W(.2f);
      OK(teleported && !p.IsTeleporting(), "t1800 real native teleport finishes without the 30-second fallback");
      yield return W(.2f);

      Clear(p); Rows();
      // A step with no failed checks reports OK; otherwise it reports the number of failed checks.
      Line("  tasks533: " + (bad == 0 ? "OK" : bad + " problem(s)"));
      Line("  errors: " + ErrStop());
    }
  }
}
