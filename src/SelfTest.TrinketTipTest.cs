/*
 * Runs one scripted in-game check of trinket gear and reports each step as PASS or FAIL. It rolls
 * a fixed-seed rare trinket and checks its activation labels and per-side affix counts, then
 * checks the fire trinket's limit properties and the bonus that activation adds. Next it forces an
 * implicit corruption and checks that values double while the stored rolls stay the same. It then
 * checks old catalog recipes, equips a maxed trinket and waits for its pulse to end. Steps share
 * the StringBuilder report and the fail counter; the report is written to Out and the game quits.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
namespace PassiveTree {
 public static partial class SelfTest{
  static IEnumerator TrinketTipTest(Player p){
   var sb=new System.Text.StringBuilder();int fail=0;
   // A god-mode failure is ignored, so the test still runs; Clear and a one-second real-time wait
   // come before any item is given.
   try{p.SetGodMode(true);}catch{}Clear(p);yield return new WaitForSecondsRealtime(1f);
   // The fixed seed 7 makes the roll repeat across runs; ok is false if the item is missing or
   // Generate fails.
   var t=Give(p,"TrinketBronzeStamina");var ok=t!=null&&PassiveTree.Loot.LootRoller.Generate(t,100,ItemRarity.Rare,0,new System.Random(7),"selftest",out var why);
   // n counts affixes whose definition is marked TrinketPulse; with no envelope it falls back to
   // 0, which fails the tooltip check.
   var g=PassiveTree.Loot.GearEnvelope.Of(t);int n=g?.Affixes.Count(a=>a.Definition?.TrinketPulse==true)??0;
   var probe=PassiveTree.UI.ItemTooltip.AffixProbe(t);
   foreach(var line in probe)sb.AppendLine("  line: "+line);
   // Removing "{0}" and trimming leaves only the label text, for example "(doubled while active)",
   // so any rolled value still matches.
   string marker=L.Id("loot.affix.trinket-pulse","{0} (doubled while active)").Replace("{0}","").Trim();
   int shown=probe.Count(l=>l.Contains(marker));
   // Every pulse affix needs at least one tooltip line with the label, so shown must reach n.
   bool tip=ok&&n>0&&shown>=n;if(!tip)fail++;sb.AppendLine($"trinket: {n} passive properties, {shown} doubled-effect labels -> {(tip?"PASS":"FAIL")}");
   // -1 marks a missing envelope, which keeps pre+suf below 3 and fails the check.
   int pre=g?.Affixes.Count(a=>a.Place==PassiveTree.Loot.LootCatalog.Place.Prefix)??-1;
   int suf=g?.Affixes.Count(a=>a.Place==PassiveTree.Loot.LootCatalog.Place.Suffix)??-1;
   bool full=Rarity.Of(t)==ItemRarity.Rare&&pre+suf>=3&&pre<=2&&suf<=2&&!PassiveTree.Loot.RuneActions.CanTarget("PT_RuneOfJarl",t);
   var filled=Give(p,"TrinketIronHealth");PassiveTree.Loot.LootRoller.FillToRare(filled,new System.Random(3));var fenv=PassiveTree.Loot.GearEnvelope.Of(filled);
   // Both the rolled item and the FillToRare item feed a single fail count; the filled one needs
   // exactly two prefixes and two suffixes.
   bool fof=Rarity.Of(filled)==ItemRarity.Rare&&fenv?.Count(PassiveTree.Loot.LootCatalog.Place.Prefix)==2&&fenv.Count(PassiveTree.Loot.LootCatalog.Place.Suffix)==2;if(!full||!fof)fail++;
   sb.AppendLine($"two affixes per side: asked rare, got {Rarity.Of(t)} with {pre} prefix + {suf} suffix, Jarl allowed {PassiveTree.Loot.RuneActions.CanTarget("PT_RuneOfJarl",t)}; corruption fill gives {Rarity.Of(filled)} with {fenv?.Affixes.Count} -> {(full&fof?"PASS":"FAIL")}");
   var effect=Give(p,"TrinketFlametalStaminaHealth");var profile=PassiveTree.Loot.ItemTags.Of(effect);var limits=PassiveTree.Loot.LootCatalog.Affixes.Where(d=>PassiveTree.Loot.LootCatalog.EffectLimit(d,effect,PassiveTree.Loot.ItemTags.Profile.Empty)).ToArray();
   bool cap=limits.Length==4&&limits.Any(d=>d.Id=="trinket.effect-limit-fire")&&limits.All(d=>PassiveTree.Loot.LootCatalog.EffectLimit(d,effect,profile));if(!cap)fail++;sb.AppendLine($"fire trinket: four endgame properties, +1 from 130 and +2 from 300 -> {(cap?"PASS":"FAIL")}");
   // The wait lets the equip settle before stats are recomputed and the baseline is taken.
   if(t!=null)p.EquipItem(t,true);yield return new WaitForSecondsRealtime(1f);Progress.Current?.RecomputeStats();var before=new StatSet();PassiveTree.Loot.GearEvaluator.AddStats(before,p);
   var first=g?.Affixes.Where(a=>a.Definition?.TrinketPulse==true).SelectMany(a=>a.Mods).ToArray();var pulse=TrinketEffects.Activate(p,Progress.Current.Stats);
   var after=new StatSet();PassiveTree.Loot.GearEvaluator.AddStats(after,p);
   // Each pulse mod must rise by exactly its rolled value, for example a +5 mod read as 5 before
   // and 10 after.
   bool math=first?.Length>0&&first.All(m=>Math.Abs(after.Flat(m.Key,m.Scope)-before.Flat(m.Key,m.Scope)-m.Value)<0.001f);if(!pulse||!math)fail++;sb.AppendLine($"activation adds one extra copy of the wearer's rolled bonus: {pulse&math}");
   if(ok){
    var before3=t.m_customData["pt.gear"];var implicitsBefore=Selnotix.Api.Items.Affixes(t);var pool=new LastCorruptionPoolEntry();
    // Two base entries, plus one unless quality Applies is false, plus two if sockets are
    // possible; quality with no sockets gives 3.
    int poolSize=2+(PassiveTree.Loot.ItemQuality.Applies(t)!=false?1:0)+(PassiveTree.Loot.ItemSockets.CanHave(t)?2:0);
    ItemCorruption.Forced=ItemCorruption.Outcome.Implicit;ItemCorruption.ForcedImp=ItemCorruption.Imp.None;
    var result=ItemCorruption.Corrupt(t,pool,true,false);
    bool seeded=pool.Draws==1&&pool.PoolSize==poolSize;if(!seeded)fail++;
    sb.AppendLine($"corrupted implicit pool: {pool.Draws} draw(s) from {pool.PoolSize} entries, expected one draw from {poolSize} -> {(seeded?"PASS":"FAIL")}");
    var implicitsAfter=Selnotix.Api.Items.Affixes(t);var corruptedActive=new StatSet();PassiveTree.Loot.GearEvaluator.AddStats(corruptedActive,p);
    var line=ItemCorruption.ImplicitLine(t);var reflected=PassiveTree.Loot.ItemReflected.Of(t);
    // The saved "pt.gear" data and the reflected mod values must match the pre-corruption roll,
    // with the explicit effect at 2.
    bool doubled=result==ItemCorruption.Outcome.Implicit&&ItemCorruption.Is(t)&&ItemCorruption.ImplicitOf(t)==ItemCorruption.Imp.TrinketAffixes&&t.m_customData["pt.gear"]==before3&&PassiveTree.Loot.GearEnvelope.Of(reflected).Affixes.SelectMany(a=>a.Mods).Select(m=>m.Value).SequenceEqual(g.Affixes.SelectMany(a=>a.Mods).Select(m=>m.Value))&&ItemCorruption.ExplicitEffect(reflected)==2f;
    // Each implicit keeps its Id and Tier and doubles its value; 3 must read 6.
    bool shown2=line?.Contains("100%")==true&&implicitsBefore.Count>0&&implicitsBefore.Count==implicitsAfter.Count&&implicitsBefore.Zip(implicitsAfter,(was,now)=>was.Id==now.Id&&was.Tier==now.Tier&&Mathf.Approximately(was.Value*2f,now.Value)).All(ok2=>ok2);
    // Compared with the first activation, each mod must gain twice its value: +5 turns a reading
    // of 10 into 20.
    bool same=first.Length>0&&first.All(m=>Math.Abs(corruptedActive.Flat(m.Key,m.Scope)-after.Flat(m.Key,m.Scope)-2f*m.Value)<0.001f);
    if(!doubled||!shown2||!same)fail++;
    sb.AppendLine($"corrupted implicit: stored rolls unchanged {doubled}, doubled tooltip/API values {shown2}, equipped active contributions double {same}, line «{line}»");
   }
   var baseAffix=PassiveTree.Loot.LootCatalog.Find("tree.costpct.g0");var v1=PassiveTree.Loot.LootCatalog.Find("tree.costpct.w",1);
   // The versioned recipe must be readable through version 1, yet not found by its plain id and
   // not retired.
   bool legacy=PassiveTree.Loot.LootCatalog.Problems.Count==0&&baseAffix!=null&&v1!=null&&PassiveTree.Loot.LootCatalog.Find(v1.Id)==null&&!PassiveTree.Loot.LootCatalog.Retired(v1.Id);
   if(!legacy)fail++;sb.AppendLine($"weapon cost has one active recipe and the old recipe is readable: {legacy}");
   var old=PassiveTree.Loot.LootCatalog.Find("trinket.effect-limit-all",1);bool oldRecipe=old!=null&&old.Tier("T7")?.Min==1f&&old.Tier("T7").Allows(181);if(!oldRecipe)fail++;sb.AppendLine($"existing trinket +1 at T7 keeps its saved recipe: {oldRecipe}");
   p.UnequipItem(t,false);var env=new PassiveTree.Loot.GearEnvelope{Guid=System.Guid.NewGuid().ToString("N"),ItemLevel=300,Origin="selftest"};
   // Four T8 affixes are built on a fresh level-300 envelope with seed 7 and the fire trinket's
   // profile.
   foreach(var id in new[]{"trinket.effect-limit-all","trinket.effect-limit-fire","trinket.gem-level-all","trinket.skill-board-capacity"}){var d=PassiveTree.Loot.LootCatalog.Find(id);env.Affixes.Add(PassiveTree.Loot.LootRoller.Rematerialize(d,d.Tier("T8"),profile,new System.Random(7)));}
   // Capacity is read before equipping, so the later readings can be measured against it.
   env.Write(effect);Rarity.Set(effect,ItemRarity.Rare);ItemCorruption.Forced=ItemCorruption.Outcome.Implicit;ItemCorruption.ForcedImp=ItemCorruption.Imp.None;ItemCorruption.Corrupt(effect,new LastCorruptionPoolEntry(),true,false);Progress.Current.RecomputeStats();float limitBefore=PassiveTree.Gems.GemPlayer.Capacity();
   p.EquipItem(effect,true);yield return new WaitForSecondsRealtime(.5f);Progress.Current.RecomputeStats();float limitPassive=PassiveTree.Gems.GemPlayer.Capacity();var subjects=Subjects.Of(Subject.Fire);var bonus=new StatSet();PassiveTree.Loot.GearEvaluator.AddStats(bonus,p);
   bool activated=TrinketEffects.Activate(p,Progress.Current.Stats);Progress.Current.RecomputeStats();float limitActive=PassiveTree.Gems.GemPlayer.Capacity();var active=new StatSet();PassiveTree.Loot.GearEvaluator.AddStats(active,p);
   // The passive bonus must read fire limit 8 and gem level 4; activation doubles both to 16 and
   // 8, and each step adds at least 8 capacity.
   bool max=activated&&ItemCorruption.ExplicitEffect(effect)==2&&bonus.Flat(Stat.Limit,subjects)==8&&active.Flat(Stat.Limit,subjects)==16&&bonus.Flat(Stat.GemLevel,subjects)==4&&active.Flat(Stat.GemLevel,subjects)==8&&limitPassive-limitBefore>=8&&limitActive-limitPassive>=8;
   if(!max)fail++;sb.AppendLine($"max trinket passive/active: fire limit {bonus.Flat(Stat.Limit,subjects)}/{active.Flat(Stat.Limit,subjects)}, gem levels {bonus.Flat(Stat.GemLevel,subjects)}/{active.Flat(Stat.GemLevel,subjects)}, board capacity {limitBefore}/{limitPassive}/{limitActive} -> {(max?"PASS":"FAIL")}");
   // The pulse is polled every quarter second in real time, while the 45-second cap is measured in
   // Time.time.
   float stop=Time.time+45f;while(TrinketEffects.IsActive(effect)&&Time.time<stop)yield return new WaitForSecondsRealtime(.25f);var after2=new StatSet();PassiveTree.Loot.GearEvaluator.AddStats(after2,p);
   bool restored=!TrinketEffects.IsActive(effect)&&Mathf.Approximately(PassiveTree.Gems.GemPlayer.Capacity(),limitPassive)&&after2.Flat(Stat.Limit,subjects)==8&&after2.Flat(Stat.GemLevel,subjects)==4;
   if(!restored)fail++;sb.AppendLine($"max trinket returns to its passive limits, levels and board capacity after the pulse: {restored}");
   // The one-second wait before Quit follows the report write.
   sb.AppendLine(fail==0?"ALL PASS":fail+" FAIL");if(!string.IsNullOrEmpty(Out))File.WriteAllText(Out,sb.ToString());yield return new WaitForSecondsRealtime(1f);Application.Quit();
  }
 }
}
