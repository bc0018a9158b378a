/*
 * Runs a coroutine self-test that checks several gameplay rules in turn against a live player in
 * the arena. Checks cover comfort regeneration, sceptre Smite area and strikes, projectile
 * rounding, companion records, link retention, item ascension and damage on a Moder. Each section
 * sets its own modifier rows with Rows, waits for them to apply, then resets with Clear and an
 * empty Rows. Private static and instance fields are changed through Harmony reflection and put
 * back in finally blocks, and spawned creatures are destroyed there too. Every check goes through
 * pnr, and the last lines print the problem count and the errors gathered since ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Loot;
using Jotunn.Managers;

namespace PassiveTree {
public static partial class SelfTest {
 public static IEnumerator roundt18(Player p) {
  ErrStart();int bad=0;
  // Adds whatever Ok returns for a check to bad, so the summary shows OK only when every check
  // added zero.
  void pnr(bool ok,string what)=>bad+=Ok(ok,what);
  Clear(p);Rows(new Mod[0]);
  p.SetGodMode(true);
  yield return ToArena(p);
  // The player's comfort level is private, so it is read by reflection and the prior value is
  // restored in the finally block.
  var comfort=HarmonyLib.AccessTools.Field(typeof(Player),"m_comfortLevel");
  int prior=(int)comfort.GetValue(p);
  try{
   Rows(new[]{new Mod(Stat.HealthRegenPct,0.025f,false){From=AffixSource.Comfort,Per=10f}});yield return W(0.3f);
   foreach(int level in new[]{10,30}){
    comfort.SetValue(p,level);
    // Zeroing this static timer makes ConditionsTick recompute the comfort-based source now
    // instead of waiting for its next refresh.
    HarmonyLib.AccessTools.Field(typeof(Effects),"nextSourceRefresh").SetValue(null,0f);
    Effects.ConditionsTick();
    var se=p.GetSEMan().GetStatusEffect(SE_PassiveTree.Hash) as SE_PassiveTree;
    // One step per full 10 comfort, so level 10 gives 1.025 and level 30 gives floor(3)=3, so
    // 1+0.075=1.075.
    float expected=1f+0.025f*Mathf.Floor(level/10f);
    pnr(se!=null&&Mathf.Abs(se.m_healthRegenMultiplier-expected)<0.001f,String.Format("t1710 comfort {0}: actual regeneration carrier {1:0.000}, expected {2:0.000}",level,se?.m_healthRegenMultiplier,expected));
   }
  }finally{
   comfort.SetValue(p,prior);
   Rows(new Mod[0]);
  }
  var c18=ObjectDB.instance.m_recipes.Find(r=>r.m_item&&r.m_item.m_itemData!=null&&r.m_item.m_itemData.m_shared.m_name=="$mod_t18_sceptre");
  pnr(c18!=null&&c18.GetRequiredStationLevel(3)==5,"t1782 native recipe quality 3 requires workbench 5");
  // Passes if the key resolves to the same text as the given Russian phrase, or at least does not
  // contain "Barbed".
  pnr(L.T("@own13707")==L.T("Удар великана")||!L.T("@own13707").Contains("Barbed"),"t1777 Giant's Blow localization: "+L.T("@own13707"));
  var sc18=GiveRaw(p,"PT_SceptrePious");p.EquipItem(sc18,true);yield return W(0.8f);
  var troll=RcSpawn("Troll",p.transform.position+p.transform.forward*5f,-p.transform.forward);
  var grey=RcSpawn("Greydwarf",p.transform.position+p.transform.forward*5f+p.transform.right*12f,-p.transform.forward);
  var pair=new List<Character>{troll,grey};
  // Very high health keeps both targets alive through the Smite casts below.
  Calm(pair);foreach(var target in pair)if(target){target.SetMaxHealth(100000);target.SetHealth(100000);}
  try{
   Rows(new[]{new Mod(Stat.AreaPct,1.1f,false),new Mod(Stat.ExtraStrikes,1.95f,false){Form=Form.Flat}});yield return W(0.3f);
   // A flat 1.95 extra strikes must floor to one whole strike.
   pnr(Mathf.Abs(Sceptres.SmiteArea(Progress.Current.Stats,sc18)-5.25f)<0.001f,"t1792 general +110% area gives Smite radius 5.25m");pnr(Smite.AdditionalStrikes(Progress.Current.Stats,sc18)==1,"t1796 1.95 additional strikes gives one whole strike");
   Smite.Cast(p,sc18,new HitData.DamageTypes{m_lightning=1f},new List<Character>{troll});
   yield return W(0.2f);
   // The greydwarf stands about 12m sideways from the troll, so a point beyond 11.5m shows the
   // extra strike reached it.
   pnr(Smite.TestPoints.Any(v=>Vector3.Distance(v,troll.transform.position)>11.5f),"t1792 additional Smite finds enemy 12m away with area bonus");
   Rows(new[]{new Mod(Stat.CritNoBonus,1f,false)});yield return W(0.3f);
   float before=sdt();
   Mod damage=new Mod(Stat.CritNoBonus,1f,false),subject=new Mod(Stat.DamagePct,1f,false){Overs=new[]{Subject.Area}};
   Rows(new[]{damage,subject});yield return W(0.3f);
   // Adding +100% damage limited to Area must exactly double the Smite damage read before it.
   float after=sdt();pnr(Mathf.Abs(after-before*2f)<0.01f,String.Format("t1792 actual Smite modifier receives area damage: {0:0.00} -> {1:0.00}",before,after));
   Rows(new[]{new Mod(Stat.ExtraStrikes,2f,false){Form=Form.Flat},new Mod(Stat.StrikeFocusFire,1f,false),new Mod(Stat.StrikeCritDouble,1f,false),new Mod(Stat.CritChance,1f,false)});yield return W(0.3f);
   var attack=HarmonyLib.AccessTools.Field(typeof(Series),"attack");var casting=HarmonyLib.AccessTools.Field(typeof(Series),"casting");
   // The static attack and casting fields are saved so the finally block can restore them after
   // the forced cast.
   object priorAttack=attack.GetValue(null),priorCasting=casting.GetValue(null);
   // With two flat extra strikes and a guaranteed crit that doubles strikes, the cast should
   // record base + 4 = 5 points.
   try{attack.SetValue(null,190533);casting.SetValue(null,false);Smite.Cast(p,sc18,new HitData.DamageTypes{m_lightning=1f},new List<Character>{troll});yield return W(0.2f);pnr(Smite.TestPoints.Count==5,String.Format("t1796 guaranteed critical focused Smite emits {0} strikes, expected base + 4",Smite.TestPoints.Count));}finally{attack.SetValue(null,priorAttack);casting.SetValue(null,priorCasting);}
   Rows(new[]{new Mod(Stat.ExtraProjectiles,1.95f,false)});yield return W(0.2f);
   pnr(ProjectileMods.AdditionalShots(WeaponKind.Bows,Progress.Current.Stats)==1,"t1796 1.95 extra projectiles gives one projectile");
   Rows(new[]{new Mod(Stat.ExtraProjectiles,1.95f,false),new Mod(Stat.ExtraArrows,.05f,false)});yield return W(0.2f);
   // 1.95 + 0.05 sum to 2.0 before flooring, giving two shots, where flooring each alone would
   // give one.
   pnr(ProjectileMods.AdditionalShots(WeaponKind.Bows,Progress.Current.Stats)==2,"t1796 fractional arrow bonuses combine before whole-unit conversion");
  }finally{
   // Runs even when a check throws, so no spawned creature or equipped sceptre is left behind.
   foreach(var target in pair){if(target)ZNetScene.instance.Destroy(target.gameObject);}
   p.UnequipItem(sc18,false);Clear(p);Rows(new Mod[0]);
  }
  var wolf=RcSpawn("Wolf",p.transform.position+p.transform.forward*3f,-p.transform.forward);yield return W(.5f);
  try{Companions.MakeCompanion(wolf,"Comp533");yield return W(.3f);
   string key="pt.companion@"+ZNet.instance.GetWorldUID();
   pnr(p.m_customData.ContainsKey(key)&&Companions.Mine()==wolf,"t1773 companion saved under actual network world ID");
   // Moves the record to the legacy @0 key; Mine() is expected to move it back under the world UID
   // key.
   if(p.m_customData.TryGetValue(key,out string data)){p.m_customData.Remove(key);p.m_customData["pt.companion@0"]=data;
    pnr(Companions.Mine()==wolf&&p.m_customData.ContainsKey(key)&&!p.m_customData.ContainsKey("pt.companion@0"),"t1773 legacy @0 record recovers only owned tamed creature");
    // With the record gone, the recovery throttle is reset so Mine() searches loaded creatures at
    // once.
    p.m_customData.Remove(key);HarmonyLib.AccessTools.Field(typeof(Companions),"nextRecovery").SetValue(null,0f);
    pnr(Companions.Mine()==wolf&&p.m_customData.ContainsKey(key),"t1773 lost character pointer recovers from the uniquely owned loaded companion");
    p.m_customData.Remove(key);
   }
  }finally{
   if(wolf)ZNetScene.instance.Destroy(wolf.gameObject);
  }
  Rows(new[]{new Mod(Stat.EffectDurationPct,1f,false),new Mod(Stat.BuffDurationPct,.5f,false)});yield return W(0.3f);
  float retain=AllyLinks.Retention(Progress.Current.Stats);
  // The bonuses add to 1 + 1.0 + 0.5 = 2.5 times the tunable link memory.
  pnr(Mathf.Abs(retain-Tunables.Of("link.memory-seconds")*2.5f)<0.01f,String.Format("t1780 link retention {0:0.00}s with +100% effects and +50% buffs",retain));
  Clear(p);Rows(new Mod[0]);
  var mist=GiveRaw(p,"AxeBronze");mist.m_quality=4;float howlBase=ItemAscension.CombatDamage(mist.GetDamage(4,0));
  // Damage read at quality 1 after ascension must not fall below the quality-4 damage read before
  // it.
  bool howled=ItemAscension.Apply("PT_BrandModer",mist,out string howlResult);pnr(howled&&ItemAscension.CombatDamage(mist.GetDamage(1,0))>=howlBase-.01f,String.Format("t1774 ascension retains quality-4 damage: {0:0.0} -> {1:0.0}, {2}",howlBase,ItemAscension.CombatDamage(mist.GetDamage(1,0)),howlResult));
  Clear(p);Rows(new Mod[0]);
  var dragon=RcSpawn("Dragon",p.transform.position+p.transform.forward*35f,-p.transform.forward);yield return W(1f);
  try{
   // The AI is disabled so the dragon stays still while it is hit.
   if(dragon){dragon.SetLevel(2);var ai=dragon.GetComponent<MonsterAI>();if(ai)ai.enabled=false;}
   // Checks pierce first, then fire, against the same dragon.
   foreach(bool fire in new[]{false,true}){
    float before=dragon.GetHealth();
    var hit=new HitData{m_point=dragon.GetCenterPoint(),m_blockable=false,m_dodgeable=false};
    if(fire)hit.m_damage.m_fire=100f;else hit.m_damage.m_pierce=100f;
    hit.SetAttacker(p);dragon.Damage(hit);yield return W(.5f);
    pnr(dragon.GetHealth()<before,$"t1744 one-star Moder takes {(fire?"fire":"physical")} damage: {before:0.0} -> {dragon.GetHealth():0.0}");
   }
  }finally{
   if(dragon)ZNetScene.instance.Destroy(dragon.gameObject);
  }
  Clear(p);Rows(new Mod[0]);
  Line("  next533: "+(bad==0?"OK":bad+" problem(s)"));Line("  errors: "+ErrStop());
 }
}
}
