/*
 * Runs in-game self-test coroutines for the SelfTest class against a live Player and reports each
 * check through Ac or Line. AcChance and AcLayers make a series of AcCase calls, each filling one
 * AcResult slot from its own dummy, and then compare the slots with each other and with Tunables
 * values. Ailments1027Step runs both inside one ErrStart/ErrStop window. Other steps check
 * class-tree points granted by altars, the power altar's price per round, an allocation watch that
 * stops itself, and analytics counters drained from Link and summed into anSeen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree;
public static partial class SelfTest
{
/// <summary>
/// Each AcCase is yielded, so the dummies run one after another and case i always writes r[i]. The
/// arguments after the index are the damage, the hit count, a flag and optional mods.
/// </summary>
static System.Collections.IEnumerator AcChance(Player p)
{
  var slash=new HitData.DamageTypes{m_slash=40f};
  var pierce=new HitData.DamageTypes{m_pierce=40f};
  var poison=new HitData.DamageTypes{m_poison=40f};
  // 40-damage hits: slashing, piercing and poison, each case on its own dummy.
  var r=new AcResult[9];
  // Baseline cases with no mods fix the zero point: slashing alone must not bleed, and poison
  // alone must not poison.
  yield return AcCase(p,r,0,slash,6);
  yield return AcCase(p,r,1,slash,1,false,AcFlat(Subject.Bleeding,1));
  // A flat 0.5 chance with 100% increased gives 0.5×(1+1) = 1, the same 100% chance as case 1.
  yield return AcCase(p,r,2,slash,1,false,AcFlat(Subject.Bleeding,.5f),
    new Mod(Stat.AilmentBuildPct,1){Form=Form.Inc,Overs=new[]{Subject.Bleeding}});
  // Piercing gets three hits here, so "no bleed" cannot be put down to one unlucky roll.
  yield return AcCase(p,r,3,pierce,3,false,AcFlat(Subject.Bleeding,1));
  // The AilmentSource mod over Piercing and Bleeding lets piercing feed bleeding. Its amount is
  // later measured as a share of case 1's slashing bleed.
  yield return AcCase(p,r,4,pierce,1,false,AcFlat(Subject.Bleeding,1),
    new Mod(Stat.AilmentSource,1){Overs=new[]{Subject.Piercing,Subject.Bleeding}});
  yield return AcCase(p,r,5,poison,6);
  // With 250% chance one hit gives 2 or 3 stacks. At 900% the stacks are capped at the limit: 3 at
  // base, 3+2 = 5 with the Limit mod.
  yield return AcCase(p,r,6,poison,1,false,AcFlat(Subject.Poisoning,2.5f));
  yield return AcCase(p,r,7,poison,1,false,AcFlat(Subject.Poisoning,9));
  yield return AcCase(p,r,8,poison,1,false,AcFlat(Subject.Poisoning,9),
    new Mod(Stat.Limit,2){Overs=new[]{Subject.Poisoning}});
  Rows();
  // If any dummy fails, the whole scenario ends with one failure, so no check reads an empty slot.
  foreach(var x in r)if(!x.Ok){Ac(false,"a dummy did not spawn");yield break;}
  Ac(r[0].Bleed==0,$"6 slashing hits without bleeding chance: no wound ({r[0].Bleed:0.#} left) - base chance is 0%");
  Ac(r[1].Bleed>0,$"+100% bleeding chance: one slashing hit bleeds ({r[1].Bleed:0.#} to come)");
  Ac(r[2].Bleed>0,$"+50% chance with 100% increased = 100%: one hit bleeds ({r[2].Bleed:0.#})");
  Ac(r[3].Bleed==0,$"piercing alone does not bleed even with +100% chance ({r[3].Bleed:0.#})");
  // Example: r[4].Bleed 20 and r[1].Bleed 40 give share 0.5, which passes when the tunable lies
  // within 0.45–0.55. A zero r[1] gives share 0, which fails unless the tunable is near 0.
  float share=r[1].Bleed>0?r[4].Bleed/r[1].Bleed:0;
  Ac(r[4].Bleed>0&&Mathf.Abs(share-Tunables.Of("ailment.bleeding.pierce-share"))<=.05f,
    $"Piercing Wounds: 40 piercing bleeds {r[4].Bleed:0.#}, ×{share:0.##} of 40 slashing (expected ×{Tunables.Of("ailment.bleeding.pierce-share"):0.##})");
  Ac(r[5].Poisons==0,$"6 poison hits without poison chance: {r[5].Poisons} poisons");
  Ac(r[6].Poisons==2||r[6].Poisons==3,$"250% poison chance: {r[6].Poisons} stacks from one hit (expected 2 or 3)");
  Ac(r[7].Poisons==3,$"900% poison chance at the base limit: {r[7].Poisons} stacks (expected 3)");
  Ac(r[8].Poisons==5,$"900% poison chance with +2 poison limit: {r[8].Poisons} stacks (expected 5)");
  // Remaining poison divided by stack count. If each stack carries the whole hit, the value is the
  // same at 900% and 250%, within 5% of the 250% value.
  float per=r[7].Poisons>0?r[7].PoisonLeft/r[7].Poisons:0,per1=r[6].Poisons>0?r[6].PoisonLeft/r[6].Poisons:0;
  Ac(per>0&&per1>0&&Mathf.Abs(per-per1)<=per1*.05f,
    $"each poison stack carries the hit's own damage: {per:0.#} left per stack at 900%, {per1:0.#} at 250%");
}
 // Scenario: 300 fire and lightning hits: flammability layers, tar, ignite and shock.
static System.Collections.IEnumerator AcLayers(Player p)
{
  var fire=new HitData.DamageTypes{m_fire=300f};
  var bolt=new HitData.DamageTypes{m_lightning=300f};
  var r=new AcResult[6];
  // Case 1 uses three hits to test stacking, and case 2's true flag is the tarred target compared
  // below.
  yield return AcCase(p,r,0,fire,1);
  yield return AcCase(p,r,1,fire,3);
  yield return AcCase(p,r,2,fire,1,true);
  yield return AcCase(p,r,3,fire,1,false,AcFlat(Subject.Burning,1));
  yield return AcCase(p,r,4,bolt,1,false,AcFlat(Subject.Shock,1));
  yield return AcCase(p,r,5,bolt,1,false,AcFlat(Subject.Shock,1),
    new Mod(Stat.AilmentEffectPct,1){Form=Form.Inc,Overs=new[]{Subject.Shock}});
  Rows();
  foreach(var x in r)if(!x.Ok){Ac(false,"a dummy did not spawn");yield break;}
  // Example: a per-threshold of 0.5 and a threshold of 1 give 0.5×300/3000 = 0.05, so 5% per hit
  // and 15% after three hits.
  var perHit=Tunables.Of("ailment.flammability.per-threshold")*300f/(3000f*Tunables.Of("ailment.threshold"));
  Ac(Mathf.Abs(r[0].Ignite-perHit)<=.005f,$"one 300 fire hit leaves {r[0].Ignite*100:0.#}% flammability (expected {perHit*100:0.#}%)");
  // Three hits get twice the single-hit tolerance to cover accumulated rounding.
  Ac(Mathf.Abs(r[1].Ignite-3*perHit)<=.01f,$"three hits stack the layers: {r[1].Ignite*100:0.#}% (expected {3*perHit*100:0.#}%)");
  float tared=Tunables.Of("ailment.flammability.tared");
  // On tar the roll is layers plus the tar bonus, capped at 1, while the clean case-0 roll must
  // equal the per-hit layer.
  Ac(Mathf.Abs(r[2].Roll-Mathf.Min(1,r[2].Ignite+tared))<=.005f&&Mathf.Abs(r[0].Roll-perHit)<=.005f,
    $"tar adds flammability: a hit rolls {r[2].Roll*100:0.#}% on a tarred target ({r[2].Ignite*100:0.#}% layers + {tared*100:0}% tar), {r[0].Roll*100:0.#}% on a clean one (expected {perHit*100:0.#}%)");
  Ac(r[3].Burn>0,$"+100% flammability: one fire hit ignites ({r[3].Burn:0.#} burning to come)");
  // Shock strength does not scale with chance: it is the fixed base, and 100% increased effect
  // doubles it.
  Ac(Mathf.Abs(r[4].Shocked-Tunables.Of("shock.base"))<=.001f,$"+100% conductivity: shocked for {r[4].Shocked*100:0.#}% (expected the fixed {Tunables.Of("shock.base")*100:0}%)");
  Ac(Mathf.Abs(r[5].Shocked-Tunables.Of("shock.base")*2)<=.001f,$"+100% shock effect: {r[5].Shocked*100:0.#}% (expected {Tunables.Of("shock.base")*200:0}%)");
  Ac(r[4].Shock>0,$"lightning leaves a conductivity layer on the gauge: {r[4].Shock*100:0.#}%");
}
static IEnumerator Ailments1027Step(Player p)
{ErrStart();
 yield return AcChance(p);
 yield return AcLayers(p);
 Line("  errors: "+ErrStop());}
static IEnumerator Alloc1367Step(Player p)
{ErrStart();
 bool started=AllocWatch.Start(true);
 Line($"  alloc1367 started {started}, running {AllocWatch.Running}");
 // 65 one-second waits, each ticking MemoryWatch, run past the one-minute window, so the watch is
 // expected to have stopped by itself.
 for(float t=0;t<65;t++){MemoryWatch.Tick();yield return W(1f);}
 Line($"  alloc1367 after a minute: still running {AllocWatch.Running} (expected {false}; the top allocators are in LogOutput.log as «[Память] замер за минуту»)");
 Line("  errors: "+ErrStop());}
static IEnumerator AltarOnly1108Step(Player p)
{ErrStart();
 // acBad is reset so that the report at the end counts only this step's Ac failures.
 acBad=0;
 // TestFree is off while the real point rules are checked, and the finally block turns it back on
 // even if the checks throw.
 ClassTrees.TestFree=false;
 try
 {var d=ClassTrees.All.First(x=>Subclasses.Usable(Subclasses.Find(x.Key)));
  // A non-start node next to a start node, which is the first node a fresh tree could take.
  var n=d.Nodes.First(x=>!x.Start&&d.Neighbours(x).Any(o=>o.Start));
   // Start clean: no class chosen, no tree saved.
  p.m_customData.Remove("pt.sub.active");
  p.m_customData.Remove(ClassTrees.SaveKey(d.Key));
  Ac(ClassTrees.Check(p,d,n)==ClassTrees.Can.NotChosen&&!ClassTrees.Toggle(d,n)&&ClassTrees.Chosen(p)==null,
     $"no altar: refused ({ClassTrees.Check(p,d,n)}), no class given");
  Ac(ClassTrees.Choose(p,d.Key)&&ClassTrees.Chosen(p)==d.Key,"the altar's call gives the class");
  int have=PassiveTree.Encounters.Halls.HallsPoints.Granted(p);
  Line($"  budget {ClassTrees.Budget(p,d)} with {have} points, tree {d.Points}");
  // Example: a 20-point tree with 4 granted points gives a budget of 4.
  Ac(ClassTrees.Budget(p,d)==Mathf.Min(d.Points,have),"the budget is what the altars gave");
  if(have==0)Ac(ClassTrees.Check(p,d,n)==ClassTrees.Can.NoPointsLeft,"no pair yet: nothing to spend");
  // One altar use is expected to raise the granted points to at least 2, which must then be
  // spendable on the node.
  PassiveTree.Encounters.Halls.HallsPoints.Apply(p,"altaronly",1);
  int more=PassiveTree.Encounters.Halls.HallsPoints.Granted(p);
  Ac(more>=2&&ClassTrees.Toggle(d,n)&&ClassTrees.Taken(p,n),$"a pair from an altar spends in the tree: points {more}");
 }finally{ClassTrees.TestFree=true;}
 // The checks above run in a single frame, and the yield comes only after TestFree is restored.
 yield return null;
 Line("  altaronly: "+(acBad==0?"OK":acBad+" FAIL(s)")+"; errors: "+ErrStop());}
 // The power altar names its biome, and its price rises with each boss trophy offered.
static IEnumerator AltarPrice1143(Player p)
{ErrStart();
 int bad=0;
 // The altar goes 2.5 m ahead of the player, facing him.
 var fwd=p.transform.forward;fwd.y=0;fwd.Normalize();
 var at=p.transform.position+fwd*2.5f;
 // The stage comes from the biome under the altar's spot, not under the player.
 var stage=EnemyDifficulty.FromBiome(WorldGenerator.instance.GetBiome(at.x,at.z));
 string biome=MonsterPower.BiomeName(stage);
 // Offerings already made: reset, so the price starts again from the first one.
 if(MonsterPower.Offerings(stage)>0){MonsterPower.RequestReset(stage);yield return new WaitForSeconds(2f);}
 string boss=null;
 // The boss trophy this stage's altar accepts.
 foreach(string name in new[]{"TrophyEikthyr","TrophyTheElder","TrophyBonemass","TrophyDragonQueen","TrophyGoblinKing","TrophySeekerQueen","TrophyFader"})
  {var it=ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
   // Accepts gets a synthetic ItemData built from the prefab, and the first accepted trophy in
   // list order is used.
   if(it&&MonsterPower.Accepts(new ItemDrop.ItemData{m_shared=it.m_itemData.m_shared,m_dropPrefab=it.gameObject},stage)){boss=name;break;}}
 if(boss==null){Line($"  ! t1143: no boss trophy for {stage}");yield break;}
 // Start with six of this boss's trophies and no others it accepts.
 foreach(var it in ((Humanoid)p).GetInventory().GetAllItems().Where(i=>MonsterPower.Accepts(i,stage)).ToList())
  ((Humanoid)p).GetInventory().RemoveItem(it);
 // Six trophies cover rounds costing 1+2+3. Round 4 then finds none, and the test expects nothing
 // taken and no new offering.
 for(int k=0;k<6;k++)Give(p,boss);
 // The altar faces back toward the player, and the player is turned toward it so the crosshair
 // hovers the altar.
 var go=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_PowerAltar"),at,Quaternion.LookRotation(-fwd));
 p.transform.rotation=Quaternion.LookRotation(fwd);p.SetLookDir(fwd);
 yield return new WaitForSeconds(1.5f);
 var altar=go.GetComponentInChildren<PowerAltar.Altar>();
 if(altar==null){Line($"  ! t1143: altar not spawned");ZNetScene.instance.Destroy(go);yield break;}
 string hover=altar.GetHoverText();
 // Only the localized template text before its placeholder is matched, together with the biome
 // name.
 bool named=hover.Contains(biome)&&hover.Contains(Localization.instance.Localize(L.Id("power.hover-biome","Empowers the biome it stands in: {0}")).Split('{')[0].Trim());
 if(!named){bad++;}
 Line($"  t1143 hover names the biome '{biome}' ({stage}): {named}; hovered by crosshair {p.GetHoverObject()!=null&&p.GetHoverObject().GetComponentInParent<PowerAltar.Altar>()==altar} (expected True, True)");
 // The hover text as the player sees it.
 Line("  t1143 hover: "+hover.Replace("\n"," | "));
 yield return Shot("t1143-hover",.5f);
 for(int round=1;round<=4;round++)
  {int priceBefore=MonsterPower.Price(stage);
   int have=MonsterPower.CountTrophies(((Humanoid)p).GetInventory(),stage);
   int off0=MonsterPower.Offerings(stage);float f0=MonsterPower.Factor(stage);
   var tr=MonsterPower.FindTrophy(((Humanoid)p).GetInventory(),stage);
   if(tr==null)Line($"  t1143 round {round}: no trophy left (carry {have})");
   bool took=tr!=null&&altar.UseItem(p,tr);
   yield return new WaitForSeconds(1.5f);
   int have2=MonsterPower.CountTrophies(((Humanoid)p).GetInventory(),stage);
   int off=MonsterPower.Offerings(stage);
   bool increased=round<=3;
   // Expected price equals the round number, and each of the first three rounds takes that many
   // trophies and adds one offering.
   int newF=round,wantTrophies=increased?round:0,wantOfferings=increased?1:0;
   bool ok=priceBefore==newF&&have-have2==wantTrophies&&off-off0==wantOfferings;
   if(!ok){bad++;}
   // One line per round: price, trophies taken, offerings and power.
   Line($"  t1143 offering {round}: price {priceBefore} (expected {newF}), carried {have} -> {have2} (taken {have-have2}, expected {wantTrophies}), offerings {off0} -> {off}, "
       +$"power +{Mathf.RoundToInt((f0-1)*100)}% -> +{Mathf.RoundToInt((MonsterPower.Factor(stage)-1)*100)}%, next price {MonsterPower.Price(stage)}"+(ok?"":"  ! FAIL"));
  }
 Line("  t1143 hover after: "+altar.GetHoverText().Replace("\n"," | "));
 yield return Shot("t1143-hover-after",.3f);
 // Reset the offerings at the end.
 MonsterPower.RequestReset(stage);yield return new WaitForSeconds(1.5f);
 // After reset the offerings return to 0 and the price to 1.
 Line($"  t1143 reset: offerings {MonsterPower.Offerings(stage)}, price {MonsterPower.Price(stage)} (expected 0, 1)");
 ZNetScene.instance.Destroy(go);
 Line(bad==0?"  t1143 altar price: OK":$"  t1143 altar price: {bad} problem(s)");
 Line("  errors: "+ErrStop());}

static void AnDump(string what)
{var out_=Link.Drain();
 foreach(var kv in out_){anSeen.TryGetValue(kv.Key,out long prev);anSeen[kv.Key]=prev+kv.Value;}
 // Keys are sorted ordinally so the line reads the same from run to run.
 Line($"  [{what}] "+(out_.Count==0?"(nothing counted)":string.Join(", ",out_.OrderBy(kv=>kv.Key,StringComparer.Ordinal).Select(kv=>kv.Key+"="+kv.Value))));}
static IEnumerator AnalyticsStep(Player p)
{
 nt??=new System.Text.StringBuilder();
 // With no Out path set, the report goes under the BepInEx config folder.
 if(string.IsNullOrEmpty(ntBase))ntBase=string.IsNullOrEmpty(Out)?Path.Combine(Paths.ConfigPath,"pov-newtry"):Out;
 // Keep the player alive through the step.
 p.SetGodMode(true);ErrStart();
 // Link's private "open" set is read by reflection, and the step stops if the field cannot be
 // read.
 var open=Traverse.Create(typeof(Link)).Field("open").GetValue<HashSet<string>>();
 if(open==null){Line("  ! Link journal not reachable");yield break;}
 // had records whether analytics was already open, so the finally block only closes what this step
 // opened. The first Drain discards counts from before the step.
 bool had=open.Contains("analytics");open.Add("analytics");Link.Drain();anSeen.Clear();
 try
 {
  Line("  play minutes so far "+RuneStats.PlayMinutes.ToString("0.0")+", kills counted "+RuneStats.Kills.ToString());
  // Clear runs before each sub-scenario, and Safe wraps each one.
  Clear(p);yield return Safe("vein mining",AnMine(p));
  Clear(p);yield return Safe("rune craft at the runecarver",AnCraft(p));
  Clear(p);yield return Safe("crafting with runes, sigil, disenchant",AnApply(p));
  Clear(p);yield return Safe("kills per rune drop",AnKills(p));
  Line("  play minutes now "+RuneStats.PlayMinutes.ToString("0.0"));
  // The pattern allows 1–48 characters from letters, digits, underscore, dot and hyphen, anchored
  // at both ends.
  Line("  keys seen in the step: "+anSeen.Count+" (server takes up to 64 per beat; each key <= 48 chars: "
   +(anSeen.Keys.All(k=>k.Length<=48&&System.Text.RegularExpressions.Regex.IsMatch(k,"\\A[A-Za-z0-9_.\\-]{1,48}\\z"))?"all fit":"SOME DO NOT FIT")+")");
  var cd=p.m_customData;
  // Keys missing from the custom data print as "-".
  Line("  state: "+string.Join(", ",new[]{"pt.an.play","pt.an.kills","pt.an.drop","pt.an.craft","pt.an.held"}.Select(k=>k+"="+(cd.TryGetValue(k,out string v)?v:"-"))));
 }
 finally
 {
  // Drains once more so later steps do not see this step's counts.
  Link.Drain();if(!had)open.Remove("analytics");Clear(p);
 }
 Line("  errors: "+ErrStop());
 // Writing the report is best effort, and a failed write is ignored.
 try{File.WriteAllText(ntBase+"-analytics.txt",nt.ToString());}catch{}
}
}
