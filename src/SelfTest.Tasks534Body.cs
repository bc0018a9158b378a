/*
 * A coroutine self-test that drives live game objects around the player and records each failed
 * Expect in a local counter. It checks that recipe previews clone a damage roll without touching
 * the template, that staff recipes stay craftable, that slam detection goes by animation, and how
 * bonus food drops fare in an oven and when eaten. It then checks boss-kill credit and award
 * eligibility, the difficulty preset's star multipliers and a wiki link. Steps that spawn objects
 * yield short waits before reading them, and ErrStart here is paired with ErrStop in the closing
 * summary.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace PassiveTree {
 public static partial class SelfTest {
  private static IEnumerator xbjn(Player p) {
   // bad counts failed checks and is reported in the final summary line.
   ErrStart(); int bad=0;
   Clear(p); Rows();
   p.SetGodMode(true);
   var ui=InventoryGui.instance;
   var rw=ObjectDB.instance.m_recipes.FirstOrDefault(r=>r?.m_item!=null&&r.m_item.name=="pov_sceptre_wood");
   // Falls back to any recipe whose item name contains "scept", ignoring case, when the exact
   // prefab is absent.
   if(rw==null)rw=ObjectDB.instance.m_recipes.FirstOrDefault(r=>r?.m_item!=null&&r.m_item.name.IndexOf("scept",StringComparison.OrdinalIgnoreCase)>=0);
   // The recipe is selected in the crafting GUI with no upgrade item while previews are built, and
   // deselected after this block.
   if(rw!=null){ui.m_craftUpgradeItem=null;ui.m_craftRecipe=rw;
    var tmpl=rw.m_item.m_itemData;
    // Snapshot of the template's custom data as "key=value" pairs joined by ";", compared after
    // the preview to prove the template was not mutated.
    var before=string.Join(";",tmpl.m_customData.Select(k=>k.Key+"="+k.Value));
    var pv=ItemBaseRolls.RecipePreview(tmpl);
    Expect(!ReferenceEquals(tmpl,pv)&&ItemBaseRolls.Damage(pv)<1f,"t1824 recipe clone uses current damage roll: "+rw.m_item.name+" factor="+ItemBaseRolls.Damage(pv),ref bad);
    Expect(before==string.Join(";",tmpl.m_customData.Select(k=>k.Key+"="+k.Value)),"t1824 recipe template unchanged",ref bad);
    // A clone with its drop prefab set and both base-damage keys removed stands for an item with
    // no roll; its preview must be the same instance with factor exactly 1.
    var legacy=tmpl.Clone(); legacy.m_dropPrefab=rw.m_item.gameObject; legacy.m_customData.Remove("pt.base.damage");legacy.m_customData.Remove("pt.base.damage-level");
    Expect(ReferenceEquals(legacy,ItemBaseRolls.RecipePreview(legacy))&&ItemBaseRolls.Damage(legacy)==1f,"t1824 legacy inventory item never rewritten by preview",ref bad);
   } else Expect(false,"t1824 sceptre recipe missing",ref bad);
   ui.m_craftRecipe=null;
   var work=ObjectDB.instance.m_recipes.Where(r=>r?.m_item!=null&&r.m_craftingStation?.m_name=="$piece_workbench"&&(r.m_item.name.StartsWith("PT_Staff")||r.m_item.name.StartsWith("pov_staff_link_"))).ToArray();
   // Every quality from 1 to m_maxQuality must need station level 5 or less; an empty recipe set
   // fails.
   Expect(work.Length>0&&work.All(r=>Enumerable.Range(1,r.m_item.m_itemData.m_shared.m_maxQuality).All(q=>r.GetRequiredStationLevel(q)<=5)),"t1840 all PoV workbench staff quality levels attainable: "+work.Length+" recipes",ref bad);
   var plain=new Attack{m_attackType=Attack.AttackType.Area,m_attackAnimation="spear_secondary"};
   var javelin=new Attack{m_attackType=Attack.AttackType.Area,m_attackAnimation="swing_sledge"};
   // Both attacks are area attacks that differ only in animation, so only the sledge swing should
   // count as a slam.
   Expect(!Slams.IsSlam(plain)&&Slams.IsSlam(javelin),"t1845 piercing area swing distinguished from native ground slam",ref bad);
   var oven=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_oven"),p.transform.position+p.transform.right*3f,Quaternion.identity);
   yield return W(0.3f);
   var station=oven.GetComponent<CookingStation>();
   foreach(var itemName in new[]{"LoxPieUncooked","LoxPie"}){
    var prefab=ObjectDB.instance.GetItemPrefab(itemName);
    // The drop prefab is cleared on purpose, so the next check shows that Drop restores prefab
    // identity.
    var d=prefab.GetComponent<ItemDrop>().m_itemData.Clone();d.m_dropPrefab=null;
    d.m_customData["pt.food"]="0.66";d.m_customData["pt.fooddur"]="0.81";d.m_customData["pt.foodfresh"]="1";
    d.m_crafterID=p.GetPlayerID();
    // Gathering.Drop is private and is called by reflection with the prefab, a point one unit
    // above the player, 0 and the prepared data.
    var drop=(GameObject)AccessTools.Method(typeof(Gathering),"Drop").Invoke(null,new object[]{prefab,p.transform.position+Vector3.up,0,d});
    var di=drop.GetComponent<ItemDrop>();di.Load();var item=di.m_itemData;
    Expect(item.m_dropPrefab==prefab&&Mathf.Abs(Crafting.Stamped(item,"pt.food")-0.66f)<0.001f
     &&item.m_crafterID==p.GetPlayerID(),"t1830/1838 bonus "+itemName+" prefab identity and maker metadata retained",ref bad);
    Expect(p.GetInventory().AddItem(item.Clone()),"t1830/1838 bonus item accepted by inventory",ref bad);
    var stored=p.GetInventory().GetAllItems().FirstOrDefault(i=>i.m_shared.m_name==item.m_shared.m_name);
    // The uncooked pie goes through the private CookItem. The cooked pie is eaten instead, and
    // food slots are cleared before and after.
    if(itemName.EndsWith("Uncooked")) Expect((bool)AccessTools.Method(typeof(CookingStation),"CookItem").Invoke(station,new object[]{p,stored}),"t1830 native oven accepts bonus lox pie",ref bad);
    else {p.ClearFood();p.EatFood(stored);Expect(p.GetFoods().Any(f=>f.m_item?.m_shared.m_name==item.m_shared.m_name),"t1838 native EatFood creates lox-pie food slot",ref bad);p.ClearFood();}
    // Clearing the inventory keeps the next pass's FirstOrDefault from finding this pass's item.
    ZNetScene.instance.Destroy(drop);Clear(p);
   }
   ZNetScene.instance.Destroy(oven);
   // The award setting is saved here and restored after the boss checks.
   var award0=ProgressAwards.Boss.Value;ProgressAwards.Boss.Value=2;
   // The player's own record is wiped while the world key is set, giving a world where Eikthyr was
   // beaten before.
   var key="defeated_eikthyr";p.m_uniques.Remove(key);p.m_customData.Remove("pt.bosses");ZoneSystem.instance.SetGlobalKey(key);
   var boss=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"),p.transform.position+p.transform.forward*8f,Quaternion.identity).GetComponent<Character>();
   yield return W(0.2f);
   // The last hit is attributed to the player before OnDeath runs, so the kill is credited to
   // them.
   boss.m_lastHit=new HitData();boss.m_lastHit.SetAttacker(p);
   boss.OnDeath();
   yield return W(0.4f);
   Expect(Dungeons.BossSlain(p,key),"t1842/1848/1852 native final boss death credits personal victory in previously defeated world",ref bad);
   var zero=Vector3.zero;
   // Mode 2 passes at 5000 m, and mode 1 passes at 50 m but fails at 51 m. Mode 0 passes with ids
   // 7,8,7,10 and fails with 7,8,9,10.
   Expect(ProgressAwards.Eligible(2,zero,zero+Vector3.right*5000f,7,8,9,10)
    &&!ProgressAwards.Eligible(1,zero,zero+Vector3.right*51f,7,8,9,10)
    &&ProgressAwards.Eligible(1,zero,zero+Vector3.right*50f,7,8,9,10)
    &&ProgressAwards.Eligible(0,zero,zero,7,8,7,10)&&!ProgressAwards.Eligible(0,zero,zero,7,8,9,10),
    "t1852 recipient policies: online, 50m boundary and actor identity",ref bad);
   Expect(!WorldKeys.Lines().Any(l=>l.StartsWith("defeated_")),"t1852 boss victory not added to world achievement storage",ref bad);
   ProgressAwards.Boss.Value=award0;
   // Off-default values give Lay something to reset.
   RarityRoll.StarHealth.Value=3;RarityRoll.StarDamage.Value=2.5f;RarityRoll.StarLoot.Value=6;
   DifficultyPreset.Lay();
   Expect(Mathf.Approximately(RarityRoll.StarHealth.Value,ArenaFlat)&&Mathf.Approximately(RarityRoll.StarDamage.Value,ArenaFlat)&&RarityRoll.StarLoot.Value==0.5f,"t1833/t1940 preset restores star health and damage multipliers (x1.2) and the loot default",ref bad);
   // 1.2^5 = 2.48832, five stars; level 6 carries five stars. The creature check is skipped when
   // CreatureRarity.Working is false, and 50 loot stars are capped at 8.
   Expect(Mathf.Abs(RarityRoll.StarMore(ArenaFlat,5)-2.48832f)<0.001f&&(!CreatureRarity.Working||Mathf.Abs(RarityRoll.DamageFactor(6)-2.48832f)<0.001f)
    &&Mathf.Abs(BossStars.DamageFactor(6)-2.48832f)<0.001f&&CreatureStars.LootStars(50)==8,"t1940/t1975 a star multiplies (x1.2 per star: five stars x2.49 damage for creatures and bosses); PoV loot counts at most 8 stars",ref bad);
   Expect(Wiki.Mark("cooldown").Contains("link=\"cooldown\""),"t1834 cooldown links to ability article",ref bad);
   Line("  tasks534: "+(bad==0?"OK":bad+" problem(s)"));Line("  errors: "+ErrStop());
  }
 }
}
