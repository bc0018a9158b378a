/*
 * Runs a scripted in-game self-test as a hand-built coroutine state machine. MoveNext switches on
 * the state in ahkd. A step that wants to continue stores a wait object in ahke, stores the next
 * state number in ahkd and returns true, so the driver resumes it later. NextCook, CheckCook,
 * StartSword, AwaitAttack, AwaitOrphan and AwaitTeleport continue the chain by setting those same
 * two fields, and the polling loops count nominal seconds in ahla. Each check reports through
 * ahkg.qgg. The last state prints OK when ahkg.bad is still zero, followed by the errors gathered
 * since ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree {
  public static partial class SelfTest {
    private sealed partial class cjq : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator {

      /// <summary>
      /// Every state first sets ahkd to -1, so a state re-entered without being scheduled falls to
      /// default and ends the run. Returning false finishes the coroutine. A break leaves the
      /// switch for the shared tail below, which clears the player, schedules a 0.2 s wait and
      /// jumps to state 4.
      /// </summary>
      bool System.Collections.IEnumerator.MoveNext() {
        switch (this.ahkd) {
          default:
          return false;
          case 0: {
          this.ahkd = -1;
          // xk holds the player and the result counter that the later steps share. The xl object
          // built for crafting points back to it through qgk.
          this.ahkg = new PassiveTree.SelfTest.xk();
          this.ahkg.p = this.p;
          PassiveTree.SelfTest.ErrStart();
          this.ahkg.bad = 0;
          PassiveTree.SelfTest.Clear(this.ahkg.p);
          PassiveTree.SelfTest.Rows(System.Array.Empty<Mod>());
          // God mode is switched on here, and none of the states below turns it off.
          this.ahkg.p.SetGodMode(true);
          string reason;
          string detail;
          foreach (string jewelName in new string[]{"PT_Jewel_TrailOfTheFirstAntler", "PT_Jewel_DeadCrownFlesh"}) {
            ItemDrop.ItemData jewel = PassiveTree.SelfTest.GiveRaw(this.ahkg.p, jewelName);
            if (jewel == null) {
              this.ahkg.qgg(false, jewelName + " unavailable");
            }
            else {
              jewel.m_customData.Remove("pt.unid");
              // Each affix becomes "Id@Ref" and the parts are joined with ';', so two affixes give
              // "a@x;b@y". Values are left out, so a reroll that only changes a value still
              // compares equal, while a changed or reordered affix does not.
              string identities = string.Join(";", System.Linq.Enumerable.Select<LootAffixes.Rolled, string>(LootAffixes.Of(jewel), (System.Func<LootAffixes.Rolled, string>)((LootAffixes.Rolled r) => {
                          return r.Id + "@" + r.Ref;
                        })));
              bool same = true;
              int applied = 0;
              // same is ANDed on every pass. One changed identity fails the check even if a later
              // attempt brings the old list back.
              for (int attempt = 0; attempt < 400; attempt++) {
                if (PassiveTree.Loot.RuneActions.Apply("PT_GreatRuneOfFate", jewel, out reason, out detail)) {
                  applied++;
                }
                same &= identities == string.Join(";", System.Linq.Enumerable.Select<LootAffixes.Rolled, string>(LootAffixes.Of(jewel), (System.Func<LootAffixes.Rolled, string>)((LootAffixes.Rolled r) => {
                          return r.Id + "@" + r.Ref;
                        })));
              }
              // The Crown jewel may pass with zero successful applications, but the Trail jewel
              // must accept Fate at least once out of 400.
              this.ahkg.qgg(same && (jewelName.Contains("Crown") || applied > 0), "t1776 " + jewelName + ": 400 Fate attempts, same affix identities, applied " + applied);
              // Enumerable.First throws if the jewel has no affixes, so this step needs a jewel
              // with at least one rolled affix.
              LootAffixes.Rolled first = System.Linq.Enumerable.First(LootAffixes.Of(jewel));
              string range = LootAffixes.Describe(jewel, first);
              if (jewelName.Contains("Trail")) {
                // Only the Trail jewel's description must contain the #FFFFFF colour tag.
                this.ahkg.qgg(range.Contains("#FFFFFF"), "t1778 current pool range: " + range);
              }
              this.ahkg.p.GetInventory().RemoveItem(jewel);
            }
          }
          ItemDrop.ItemData trail = PassiveTree.SelfTest.GiveRaw(this.ahkg.p, "PT_Jewel_TrailOfTheFirstAntler");
          if (trail == null) {
            this.ahkg.qgg(false, "PT_Jewel_TrailOfTheFirstAntler unavailable");
          }
          else {
          // Both markers are removed and pt.loot is overwritten with a single PathStat affix,
          // MaxHealthFlat at value 4. This builds a Trail in the legacy form by hand.
          trail.m_customData.Remove("pt.unid");
          trail.m_customData.Remove("pt.jewel.balance532");
          trail.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled>{new LootAffixes.Rolled{Id = LootAffixes.PathStat.Id, Ref = "MaxHealthFlat|Native|", Value = 4.0f}});
          // The encoded text is kept so the next check can prove that Legacy and Describe only
          // read pt.loot and left it unchanged.
          string encoded = trail.m_customData["pt.loot"];
          this.ahkg.qgg(LootAffixes.Legacy(trail) && LootAffixes.Describe(trail, LootAffixes.Of(trail)[0]).Contains("4") && trail.m_customData["pt.loot"] == encoded, "t1776/1778 legacy marker and original range read without mutation");
          // This explicit Fate must succeed, clear the legacy state and leave the gem's LimitFor
          // at 2.
          bool fated = PassiveTree.Loot.RuneActions.Apply("PT_GreatRuneOfFate", trail, out detail, out reason);
          this.ahkg.qgg(fated && !LootAffixes.Legacy(trail) && Jewels.LimitFor(Jewels.Gem.Of(trail)) == 2, "t1776 explicit Fate updates legacy Trail and its rules");
          }
          PassiveTree.SelfTest.Clear(this.ahkg.p);
          PassiveTree.SelfTest.Rows(System.Array.Empty<Mod>());
          // A plain Bow is used when the arbalest prefab cannot be given.
          ItemDrop.ItemData bow = PassiveTree.SelfTest.GiveRaw(this.ahkg.p, "CrossbowArbalest") ?? PassiveTree.SelfTest.GiveRaw(this.ahkg.p, "Bow");
          // The crafter id is set to the player, and pt.dur is removed. With no stored durability
          // bonus, MakersDurability must be 0 and MarkProbe must return no marks.
          bow.m_crafterID = this.ahkg.p.GetPlayerID();
          bow.m_customData.Remove("pt.dur");
          // Invalidate follows each custom-data edit so the next reads see the changed pt.dur.
          ItemAffixes.Invalidate(bow);
          this.ahkg.qgg(Crafting.MakersDurability(bow) == 0f && !System.Linq.Enumerable.Any<string>(PassiveTree.UI.ItemTooltip.MarkProbe(bow)), "t1783 shared durability increase gives no maker mark");
          // "0.2" is the +20% stamp. The check compares it with a 0.001 tolerance, so float
          // parsing noise still passes.
          bow.m_customData["pt.dur"] = "0.2";
          ItemAffixes.Invalidate(bow);
          this.ahkg.qgg(UnityEngine.Mathf.Abs(Crafting.MakersDurability(bow) - 0.2f) < 0.001f && System.Linq.Enumerable.Any<string>(PassiveTree.UI.ItemTooltip.MarkProbe(bow)), "t1783 real +20% maker stamp retained");
          PassiveTree.SelfTest.Clear(this.ahkg.p);
          PassiveTree.SelfTest.Rows(System.Array.Empty<Mod>());
          // The recipe chosen is the first one in m_recipes that is enabled, makes food (m_food
          // above 0), uses a cauldron and needs station level 1 or lower.
          this.ahkg.recipe = System.Linq.Enumerable.FirstOrDefault<Recipe>(ObjectDB.instance.m_recipes, (System.Func<Recipe, bool>)((Recipe r) => {
                      return r != null && r.m_enabled && r.m_item != null && r.m_item.m_itemData.m_shared.m_food > 0f && r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_cauldron" && r.m_minStationLevel <= 1;
                    }));
          if (this.ahkg.recipe == null) {
            // With no such recipe, the break after this if reaches the shared tail, and all three
            // crafting states are skipped.
            this.ahkg.qgg(false, "t1798 no cauldron recipe");
          }
          else {
            this.ahkf = new PassiveTree.SelfTest.xl();
            this.ahkf.qgk = this.ahkg;
            // The station copy is placed 2 m to the player's right. The 0.5 s wait runs before
            // state 1 reads its CraftingStation component.
            this.ahkv = UnityEngine.Object.Instantiate<GameObject>(this.ahkf.qgk.recipe.m_craftingStation.gameObject, this.ahkf.qgk.p.transform.position + (this.ahkf.qgk.p.transform.right * 2.0f), UnityEngine.Quaternion.identity);
            this.ahke = PassiveTree.SelfTest.W(0.5f);
            this.ahkd = 1;
            return true;
          }
          break;
          }
          case 1:
          this.ahkd = -1;
          this.ahkw = this.ahkv.GetComponentInChildren<CraftingStation>();
          // Roof and fire requirements are turned off so the freshly spawned station can craft in
          // the open.
          this.ahkw.m_craftRequireRoof = false;
          this.ahkw.m_craftRequireFire = false;
          // These rows set +66% food, +25% duration, the no-decay flag, and an ExtraChance of 1
          // applied over Meal subjects. State 3 expects at least double the recipe output.
          PassiveTree.SelfTest.Rows(new Mod[]{new Mod(Stat.FoodCraftPct, 0.66f, false){Form = Form.Inc}, new Mod(Stat.FoodCraftDurationPct, 0.25f, false){Form = Form.Inc}, new Mod(Stat.FoodCraftNoDecay, 1f, false){Form = Form.Flat}, new Mod(Stat.ExtraChance, 1f, false){Overs = new Subject[]{Subject.Meal}}});
          this.ahke = PassiveTree.SelfTest.W(0.4f);
          this.ahkd = 2;
          return true;
          case 2:
          this.ahkd = -1;
          foreach (Piece.Requirement requirement in this.ahkf.qgk.recipe.m_resources) {
            if ((requirement != null ? requirement.m_resItem : null) != null) {
              // Each requirement is added ten times its quality-1 amount, with at least one per
              // unit. For example, an amount of 3 adds 30.
              this.ahkf.qgk.p.GetInventory().AddItem(requirement.m_resItem.name, UnityEngine.Mathf.Max(1, requirement.GetAmount(1)) * 10, 1, 0, this.ahkf.qgk.p.GetPlayerID(), this.ahkf.qgk.p.GetPlayerName(), false, false);
            }
          }
          // The recipe is learned through reflection so HaveRequirements and DoCrafting accept it.
          AccessTools.Method(typeof(Player), "AddKnownRecipe").Invoke(this.ahkf.qgk.p, new object[]{this.ahkf.qgk.recipe});
          this.ahkx = InventoryGui.instance;
          this.ahkx.Hide();
          this.ahkf.qgk.p.SetCraftingStation(this.ahkw);
          // The GUI's craft fields are set directly so DoCrafting makes this one recipe, variant
          // 0, with no upgrade item and no multi-craft.
          this.ahkx.m_craftVariant = 0;
          this.ahkx.m_craftRecipe = this.ahkf.qgk.recipe;
          this.ahkx.m_craftUpgradeItem = null;
          this.ahkx.m_multiCrafting = false;
          // This snapshots every ItemDrop in the scene before crafting. State 3 filters the scene
          // through the xl object that holds this set.
          this.ahkf.beforeDrops = new System.Collections.Generic.HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None));
          PassiveTree.SelfTest.Line("  t1798 recipe " + this.ahkf.qgk.recipe.name + ", station " + this.ahkw.GetLevel(true) + " / " + this.ahkf.qgk.recipe.GetRequiredStationLevel(1) + ", requirements " + this.ahkf.qgk.p.HaveRequirements(this.ahkf.qgk.recipe, false, 1, 1) + ", capacity " + this.ahkf.qgk.p.GetInventory().CanAddItem(this.ahkf.qgk.recipe.m_item.m_itemData, this.ahkf.qgk.recipe.m_amount));
          AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(this.ahkx, new object[]{this.ahkf.qgk.p});
          // A 3 s wait gives the craft time to finish before state 3 counts the results.
          this.ahke = PassiveTree.SelfTest.W(3.0f);
          this.ahkd = 3;
          return true;
          case 3: {
          this.ahkd = -1;
          ItemDrop[] extraDrops = System.Linq.Enumerable.ToArray<ItemDrop>(System.Linq.Enumerable.Where<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None), new System.Func<ItemDrop, bool>(this.ahkf.qgl)));
          ItemDrop.ItemData[] regular = System.Linq.Enumerable.ToArray<ItemDrop.ItemData>(System.Linq.Enumerable.Where<ItemDrop.ItemData>(this.ahkf.qgk.p.GetInventory().GetAllItems(), new System.Func<ItemDrop.ItemData, bool>(this.ahkf.qgk.qgh)));
          ItemDrop.ItemData[] all = System.Linq.Enumerable.ToArray<ItemDrop.ItemData>(System.Linq.Enumerable.Concat<ItemDrop.ItemData>(regular, System.Linq.Enumerable.Select<ItemDrop, ItemDrop.ItemData>(extraDrops, (System.Func<ItemDrop, ItemDrop.ItemData>)((ItemDrop d) => {
                        return d.m_itemData;
                      }))));
          int portions = System.Linq.Enumerable.Sum<ItemDrop.ItemData>(all, (System.Func<ItemDrop.ItemData, int>)((ItemDrop.ItemData i) => {
                  return i.m_stack;
                }));
          // The check passes when the total stack count is at least twice the recipe amount and
          // every item satisfies qgi. For example, an amount of 1 needs 2 portions across
          // inventory and new drops.
          bool equal = portions >= (this.ahkf.qgk.recipe.m_amount * 2) && System.Linq.Enumerable.All<ItemDrop.ItemData>(all, new System.Func<ItemDrop.ItemData, bool>(this.ahkf.qgk.qgi));
          this.ahkf.qgk.qgg(equal, "t1798 extra chance: " + Progress.Current.Stats.Get(Stat.ExtraChance, Subjects.Of(new Subject[]{Subject.Meal}).Slotted()) + ", actual crafting: regular stacks " + regular.Length + ", total portions " + portions + ", extra native drops " + extraDrops.Length + ", maker bonuses equal " + equal);
          // The extra drops, the station copy and the GUI state are removed before the shared tail
          // runs.
          foreach (ItemDrop drop in extraDrops) {
            ZNetScene.instance.Destroy(drop.gameObject);
          }
          this.ahkx.m_craftRecipe = null;
          this.ahkf.qgk.p.SetCraftingStation(null);
          ZNetScene.instance.Destroy(this.ahkv);
          PassiveTree.SelfTest.Clear(this.ahkf.qgk.p);
          PassiveTree.SelfTest.Rows(System.Array.Empty<Mod>());
          this.ahkf = null;
          this.ahkv = null;
          this.ahkw = null;
          this.ahkx = null;
          break;
          }
          case 4: {
          this.ahkd = -1;
          UnityEngine.GameObject firePrefab = ZNetScene.instance.GetPrefab("piece_cookingstation");
          // If the cooking-fire prefab is missing, both cooking passes are skipped and the run
          // goes straight to the sword test.
          if (firePrefab == null) {
            this.ahkg.qgg(false, "t1798 no cooking fire prefab");
            return this.StartSword();
          }
          this.ahkv = UnityEngine.Object.Instantiate<GameObject>(firePrefab, this.ahkg.p.transform.position + (this.ahkg.p.transform.right * 1.5f), UnityEngine.Quaternion.identity);
          this.ahke = PassiveTree.SelfTest.W(0.5f);
          this.ahkd = 5;
          return true;
          }
          case 5:
          this.ahkd = -1;
          this.ahky = this.ahkv.GetComponentInChildren<CookingStation>();
          // ahkz counts the cooking passes: 0 for the first and 1 for the second.
          this.ahkz = 0;
          return this.NextCook();
          case 6:
          // CheckCook resets ahkd itself before it chooses the next step.
          return this.CheckCook();
          case 7:
          this.ahkd = -1;
          this.ahkl = this.ahkk.GetComponentInChildren<CraftingStation>();
          this.ahkl.m_craftRequireRoof = false;
          this.ahkl.m_craftRequireFire = false;
          this.ahkg.p.SetCraftingStation(this.ahkl);
          // The station is set and the inventory is shown here, then state 8 sets both again after
          // the 0.7 s wait and refreshes the crafting panel.
          InventoryGui.instance.Show(null, 3);
          this.ahke = PassiveTree.SelfTest.W(0.7f);
          this.ahkd = 8;
          return true;
          case 8:
          this.ahkd = -1;
          this.ahkg.p.SetCraftingStation(this.ahkl);
          InventoryGui.instance.Show(null, 3);
          InventoryGui.instance.UpdateCraftingPanel(false);
          // No wait object is stored, so state 9 runs on the next resume.
          this.ahke = null;
          this.ahkd = 9;
          return true;
          case 9: {
          this.ahkd = -1;
          PassiveTree.SelfTest.Line("  t1802 station=" + (this.ahkl?.m_name) + ", rune=" + RuneCarverTable.Is(this.ahkl) + ", tab active=" + PassiveTree.CraftSalvage.Tab?.gameObject.activeInHierarchy + ", inventory=" + InventoryGui.IsVisible());
          bool tabOpened = PassiveTree.CraftSalvage.TestOpenTab();
          AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList").Invoke(InventoryGui.instance, new object[]{new List<Recipe>()});
          // The list only counts as found if PT_BrandElder succeeded in StartSword (ahki) and a
          // refreshed available recipe matches qgj.
          bool listed = this.ahki && System.Linq.Enumerable.Any<InventoryGui.RecipeDataPair>(InventoryGui.instance.m_availableRecipes, new System.Func<InventoryGui.RecipeDataPair, bool>(this.ahkg.qgj));
          this.ahkg.qgg(listed, "t1802 ascended Magic sword visible in actual disenchant list: asc=" + this.ahki + " reason=" + this.ahkj + ", tab=" + tabOpened + ", can=" + PassiveTree.Loot.Disenchant.Can(this.ahkg.sword) + ", rows=" + InventoryGui.instance.m_availableRecipes.Count);
          // The static salvaging field on CraftSalvage is set back to false through reflection,
          // because opening the tab above may have set it.
          AccessTools.Field(typeof(PassiveTree.CraftSalvage), "salvaging").SetValue(null, false);
          InventoryGui.instance.Hide();
          this.ahkg.p.SetCraftingStation((CraftingStation) null);
          ZNetScene.instance.Destroy(this.ahkk);
          PassiveTree.SelfTest.Clear(this.ahkg.p);
          // These rows give 1000 flat max eitr and +30% area gated on FullEitr. AwaitAttack
          // requires an area factor above 1.29, which is 1 + 0.3 with float slack.
          PassiveTree.SelfTest.Rows(new Mod[]{new Mod(Stat.MaxEitrFlat, 1000f, false){Form = Form.Flat}, new Mod(Stat.AreaPct, 0.3f, false){Gates = new Gate[]{new Gate(Condition.FullEitr, 0f)}}});
          this.ahkm = PassiveTree.SelfTest.GiveRaw(this.ahkg.p, "StaffFireball");
          this.ahkg.p.EquipItem(this.ahkm);
          this.ahke = PassiveTree.SelfTest.W(0.8f);
          this.ahkd = 10;
          return true;
          }
          case 10:
          this.ahkd = -1;
          // Food is recomputed before eitr and stamina are topped up, so the fill is measured
          // against the new maximum.
          PassiveTree.Effects.RecomputeFood(this.ahkg.p);
          this.ahkg.p.AddEitr(99999f);
          this.ahkg.p.AddStamina(99999f);
          PassiveTree.SelfTest.Line("  t1799 before cast: equipped=" + this.ahkg.p.IsItemEquiped(this.ahkm) + ", eitr=" + this.ahkg.p.GetEitr() + "/" + this.ahkg.p.GetMaxEitr() + ", station=" + (this.ahkg.p.GetCurrentCraftingStation() != null) + ", intro=" + this.ahkg.p.InIntro() + ", attack=" + this.ahkg.p.InAttack());
          // ahkn keeps whether the first attack started. ahla restarts at zero as the poll counter
          // for AwaitAttack.
          this.ahkn = this.ahkg.p.StartAttack(null, false);
          this.ahla = 0.0f;
          return this.AwaitAttack();
          case 11:
          this.ahkd = -1;
          // ahla adds the nominal length of the wait just taken, not measured time.
          this.ahla += 0.05f;
          return this.AwaitAttack();
          case 12: {
          this.ahkd = -1;
          this.ahkg.p.UnequipItem(this.ahkm, false);
          PassiveTree.SelfTest.Clear(this.ahkg.p);
          PassiveTree.SelfTest.Rows(System.Array.Empty<Mod>());
          this.ahko = ZDOMan.instance;
          this.ahkp = ZNetScene.instance;
          this.ahkq = this.ahkg.p.transform.position + (UnityEngine.Vector3.up * 2.0f);
          // Three ZDOs are made 2 m above the player: a non-persistent shield effect, a persistent
          // copy of it, and a non-persistent Wood entry. The check expects only the first of them
          // to vanish.
          ZDO orphan = this.ahko.CreateNewZDO(this.ahkq, "vfx_StaffShield".GetStableHashCode());
          orphan.SetPrefab("vfx_StaffShield".GetStableHashCode());
          orphan.Persistent = false;
          ZDO persistent = this.ahko.CreateNewZDO(this.ahkq, "vfx_StaffShield".GetStableHashCode());
          persistent.SetPrefab("vfx_StaffShield".GetStableHashCode());
          persistent.Persistent = true;
          ZDO unknown = this.ahko.CreateNewZDO(this.ahkq, "Wood".GetStableHashCode());
          unknown.SetPrefab("Wood".GetStableHashCode());
          unknown.Persistent = false;
          // Each ZDO is registered in m_instances with a null object, so the scene lists it with
          // no live instance.
          this.ahkp.m_instances[orphan] = null;
          this.ahkp.m_instances[persistent] = null;
          this.ahkp.m_instances[unknown] = null;
          // The uids are stored because AwaitOrphan looks each ZDO up again by uid to see which
          // ones survive.
          this.ahkr = orphan.m_uid;
          this.ahks = persistent.m_uid;
          this.ahkt = unknown.m_uid;
          PassiveTree.SelfTest.Line("  t1800 orphan owner=" + orphan.IsOwner() + ", persistent=" + orphan.Persistent + ", valid=" + orphan.IsValid());
          // The teleport is 2 m forward. Its result is kept in ahku for AwaitTeleport's check.
          this.ahku = this.ahkg.p.TeleportTo(this.ahkg.p.transform.position + (this.ahkg.p.transform.forward * 2.0f), this.ahkg.p.transform.rotation, true);
          this.ahla = 0.0f;
          return this.AwaitOrphan();
          }
          case 13:
          this.ahkd = -1;
          this.ahla += 0.1f;
          return this.AwaitOrphan();
          case 14:
          this.ahkd = -1;
          this.ahla += 0.2f;
          return this.AwaitTeleport();
          case 15:
          this.ahkd = -1;
          PassiveTree.SelfTest.Clear(this.ahkg.p);
          PassiveTree.SelfTest.Rows(System.Array.Empty<Mod>());
          // The summary reads ahkg.bad, so this line reports every failure found since state 0.
          PassiveTree.SelfTest.Line("  tasks533: " + (this.ahkg.bad == 0 ? "OK" : this.ahkg.bad + " problem(s)"));
          PassiveTree.SelfTest.Line("  errors: " + PassiveTree.SelfTest.ErrStop());
          return false;
        }
        PassiveTree.SelfTest.Clear(this.ahkg.p);
        PassiveTree.SelfTest.Rows(System.Array.Empty<Mod>());
        this.ahke = PassiveTree.SelfTest.W(0.2f);
        this.ahkd = 4;
        return true;
      }

      /// <summary>
      /// Two cooking passes run through this method. Each pass stamps the station's bonuses and
      /// writes a maker id different from the player's (player id + 533, so 1000 becomes 1533) into
      /// the station ZDO. It then snapshots the drops and spawns CookedMeat 1 m ahead on pass 0 and
      /// 10 m ahead on pass 1. After pass 1 the fire is destroyed and the sword test starts.
      /// </summary>
      private bool NextCook() {
        if (this.ahkz < 2) {
          this.ahkh = new PassiveTree.SelfTest.xm();
          Credit.Stamp(this.ahky.m_nview, this.ahkg.p, new System.ValueTuple<string, float>[]{new System.ValueTuple<string, float>("food", 0.66f), new System.ValueTuple<string, float>("fooddur", 0.25f), new System.ValueTuple<string, float>("fresh", 1f), new System.ValueTuple<string, float>("extra", 1f)});
          this.ahkh.maker = this.ahkg.p.GetPlayerID() + 533L;
          ZDO stationZdo = this.ahky.m_nview.GetZDO();
          stationZdo.Set("pt.by.id", this.ahkh.maker);
          stationZdo.Set("pt.by", "RemoteCook533");
          this.ahkh.before = new System.Collections.Generic.HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None));
          UnityEngine.Vector3 spot = this.ahkg.p.transform.position + (this.ahkg.p.transform.forward * (this.ahkz == 0 ? 1f : 10f));
          // SpawnItem is called by reflection with the item name, 0, the spot and false, in that
          // order.
          AccessTools.Method(typeof(CookingStation), "SpawnItem").Invoke(this.ahky, new object[]{"CookedMeat", 0, spot, false});
          this.ahke = PassiveTree.SelfTest.W(2f);
          this.ahkd = 6;
          return true;
        }
        ZNetScene.instance.Destroy(this.ahkv);
        this.ahkv = null;
        this.ahky = null;
        return this.StartSword();
      }

      /// <summary>
      /// This gathers the CookedMeat in the inventory plus the new drops that pass qgm. The pass
      /// needs exactly 2 portions in total, all satisfying qgn. The message names pass 0 "deferred
      /// local" and pass 1 "immediate remote".
      /// </summary>
      private bool CheckCook() {
        this.ahkd = -1;
        ItemDrop[] newDrops = System.Linq.Enumerable.ToArray<ItemDrop>(System.Linq.Enumerable.Where<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None), new System.Func<ItemDrop, bool>(this.ahkh.qgm)));
        ItemDrop.ItemData[] meals = System.Linq.Enumerable.ToArray<ItemDrop.ItemData>(System.Linq.Enumerable.Concat<ItemDrop.ItemData>(System.Linq.Enumerable.Where<ItemDrop.ItemData>(this.ahkg.p.GetInventory().GetAllItems(), (System.Func<ItemDrop.ItemData, bool>)((ItemDrop.ItemData i) => {
                    return i.m_dropPrefab?.name == "CookedMeat";
                  })), System.Linq.Enumerable.Select<ItemDrop, ItemDrop.ItemData>(newDrops, (System.Func<ItemDrop, ItemDrop.ItemData>)((ItemDrop d) => {
                      return d.m_itemData;
                    }))));
        bool retained = System.Linq.Enumerable.Sum<ItemDrop.ItemData>(meals, (System.Func<ItemDrop.ItemData, int>)((ItemDrop.ItemData i) => {
                return i.m_stack;
              })) == 2 && System.Linq.Enumerable.All<ItemDrop.ItemData>(meals, new System.Func<ItemDrop.ItemData, bool>(this.ahkh.qgn));
        this.ahkg.qgg(retained, "t1798 cooking fire, " + (this.ahkz == 0 ? "deferred local bonus" : "immediate remote bonus") + ", portions=" + System.Linq.Enumerable.Sum<ItemDrop.ItemData>(meals, (System.Func<ItemDrop.ItemData, int>)((ItemDrop.ItemData i) => {
              return i.m_stack;
            })) + ", station maker bonuses retained=" + retained);
        foreach (ItemDrop drop in newDrops) {
          ZNetScene.instance.Destroy(drop.gameObject);
        }
        PassiveTree.SelfTest.Clear(this.ahkg.p);
        PassiveTree.SelfTest.Rows(System.Array.Empty<Mod>());
        this.ahkh = null;
        // The pass count goes up before NextCook runs, so pass 1 ends the loop.
        this.ahkz++;
        return this.NextCook();
      }

      /// <summary>
      /// This gives a bronze sword, makes it Magic, places it at grid (2,2) and applies
      /// PT_BrandElder. The success flag goes to ahki and the reason to ahkj for state 9's message.
      /// The rune carver table is spawned 1.5 m ahead.
      /// </summary>
      private bool StartSword() {
        this.ahkg.sword = PassiveTree.SelfTest.GiveRaw(this.ahkg.p, "SwordBronze");
        Rarity.Set(this.ahkg.sword, ItemRarity.Magic);
        this.ahkg.sword.m_gridPos = new Vector2i(2, 2);
        string note;
        this.ahki = PassiveTree.Loot.RuneActions.Apply("PT_BrandElder", this.ahkg.sword, out this.ahkj, out note);
        this.ahkk = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"), this.ahkg.p.transform.position + (this.ahkg.p.transform.forward * 1.5f), UnityEngine.Quaternion.identity);
        this.ahke = PassiveTree.SelfTest.W(0.6f);
        this.ahkd = 7;
        return true;
      }

      /// <summary>
      /// This polls every 0.05 s for up to 0.8 s of nominal time until the attack animation is
      /// running. Then it spends 100 eitr and requires several things: the first start succeeded, a
      /// second StartAttack returns false, the ActionStart.Eitr snapshot and the FullEitr condition
      /// still read true, and the area factor is above 1.29.
      /// </summary>
      private bool AwaitAttack() {
        if (this.ahla < 0.8f && !this.ahkg.p.InAttack()) {
          this.ahke = PassiveTree.SelfTest.W(0.05f);
          this.ahkd = 11;
          return true;
        }
        PassiveTree.SelfTest.Line("  t1799 animation active=" + this.ahkg.p.InAttack() + ", snapshot before spending=" + PassiveTree.ActionStart.Eitr);
        this.ahkg.p.UseEitr(100f);
        bool blocked = this.ahkg.p.StartAttack(null, false);
        // Conditions are invalidated so Active evaluates FullEitr after the 100 eitr was spent.
        PassiveTree.Conditions.Invalidate();
        this.ahkg.qgg(this.ahkn && !blocked && PassiveTree.ActionStart.Eitr && PassiveTree.Conditions.Active(new Gate(Condition.FullEitr, 0.0f)) && PassiveTree.Blasts.AreaFactor(Progress.Current.Stats) > 1.29f, "t1799 full-eitr cast: started=" + this.ahkn + ", blocked result=" + blocked + ", snapshot=" + PassiveTree.ActionStart.Eitr + ", condition=" + PassiveTree.Conditions.Active(new Gate(Condition.FullEitr, 0.0f)) + ", area=" + PassiveTree.Blasts.AreaFactor(Progress.Current.Stats));
        this.ahke = PassiveTree.SelfTest.W(3f);
        this.ahkd = 12;
        return true;
      }

      /// <summary>
      /// This polls every 0.1 s for up to 2 s while the orphan ZDO still exists, calling
      /// IsAreaReady on each tick. The pass needs the orphan gone while the persistent and Wood
      /// ZDOs remain. The survivors are then destroyed, and SendDestroyed is invoked by reflection.
      /// </summary>
      private bool AwaitOrphan() {
        if (this.ahla < 2f && this.ahko.GetZDO(this.ahkr) != null) {
          this.ahkp.IsAreaReady(this.ahkq);
          this.ahke = PassiveTree.SelfTest.W(0.1f);
          this.ahkd = 13;
          return true;
        }
        this.ahkg.qgg(this.ahko.GetZDO(this.ahkr) == null && this.ahko.GetZDO(this.ahks) != null && this.ahko.GetZDO(this.ahkt) != null, "t1800 orphan=" + (this.ahko.GetZDO(this.ahkr) != null) + ", persistent=" + (this.ahko.GetZDO(this.ahks) != null) + ", unknown=" + (this.ahko.GetZDO(this.ahkt) != null));
        if (this.ahko.GetZDO(this.ahks) != null) {
          this.ahko.DestroyZDO(this.ahko.GetZDO(this.ahks));
        }
        if (this.ahko.GetZDO(this.ahkt) != null) {
          this.ahko.DestroyZDO(this.ahko.GetZDO(this.ahkt));
        }
        AccessTools.Method(typeof(ZDOMan), "SendDestroyed").Invoke(this.ahko, null);
        this.ahla = 0.0f;
        return this.AwaitTeleport();
      }

      /// <summary>
      /// This polls every 0.2 s for up to 12 s of nominal time. The pass needs TeleportTo to have
      /// returned true and the player to no longer be teleporting when polling stops.
      /// </summary>
      private bool AwaitTeleport() {
        if (this.ahla < 12f && this.ahkg.p.IsTeleporting()) {
          this.ahke = PassiveTree.SelfTest.W(0.2f);
          this.ahkd = 14;
          return true;
        }
        this.ahkg.qgg(this.ahku && !this.ahkg.p.IsTeleporting(), "t1800 real native teleport finishes without the 30-second fallback");
        this.ahke = PassiveTree.SelfTest.W(0.2f);
        this.ahkd = 15;
        return true;
      }
    }
  }
}
