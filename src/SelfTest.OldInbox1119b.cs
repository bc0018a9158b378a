/*
 * Runs a scripted series of in-game checks as a step-by-step enumerator. The field zqq picks the
 * step MoveNext runs. Each step sets zqq to the next step, stores in zqr the object handed out
 * through Current, and returns true; returning false ends the run. The sections check a trinket's
 * own duration row (t2377), walking through a ballista the player placed (t2372), rage from a
 * creature's hit (t2390) and a world chest refilling once due (t2373). ToBallista, AfterBallista
 * and ToEnd jump between sections, so a failed set-up skips to the next section instead of
 * stopping.
 */
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree {
    /// <summary>
    /// In-game self-test scenarios: each drives the game through its normal paths, checks what happens and reports it line by line.
    /// </summary>
    public static partial class SelfTest {
        private sealed partial class bsn : IEnumerator<object>, IEnumerator, IDisposable{
/// <summary>
/// Every case first sets zqq to -1, so a throw inside a step leaves no step to resume; -1 and
/// unknown states fall to default and return false.
/// </summary>
bool IEnumerator.MoveNext(){
int state=zqq;
LootCatalog.AffixDef affixDef;
ItemDrop.ItemData itemData;
LootCatalog.TierDef tierDef;
GearEnvelope.Affix affix;
StatSet statSet;
float bonus;
float treeDuration;
float expected;
StatusEffect stats;
float left;
float after;
ItemDrop.ItemData equipped;
Collider[] bodyColliders;
int pairs;
int ignored;
Vector3 start;
GameObject prefab;
HitData hitData;
StatSet statSet2;
Harmony harmony;
float rageAfter;
GameObject prefab2;
float refillAt;
double now;
double interval;
switch(state){
default:
return false;
case 0:
zqq=-1;
ErrStart();
// acBad is reset here and read in the summary of step 22, which also pairs ErrStop with this
// ErrStart.
acBad=0;
Clear(p);
Rows();
zqr=ToArena(p);
zqq=1;
return true;
case 1:
zqq=-1;
zqt=p.GetInventory();
LootCatalog.Ensure();
affixDef=LootCatalog.Find("trinket.duration");
itemData=Give(p,"TrinketBronzeHealth");
zqu=Give(p,"TrinketBronzeHealth");
// If the definition or either trinket is missing, the trinket checks are skipped and ToBallista
// continues at step 6.
if(affixDef==null||(object)itemData==null||(object)zqu==null){
Ac(false,string.Format($"t2377 set-up: def {{0}}, trinkets {{1}}/{{2}}",affixDef!=null,(object)itemData!=null,(object)zqu!=null));
return ToBallista();
}
// Prefers the tier with Id "T6" and falls back to the first tier; an empty Tiers list would throw
// here.
tierDef=affixDef.Tiers.Find((LootCatalog.TierDef t) => t.Id=="T6")??affixDef.Tiers[0];
// The fixed seed makes the rolled value repeat from run to run.
affix=LootRoller.Rematerialize(affixDef,tierDef,ItemTags.Of(zqu),new System.Random(2377));
new GearEnvelope{Guid="t2377",Origin="selftest",ItemLevel=100,Affixes={affix}}.Write(zqu);
ItemAffixes.Invalidate(zqu);
statSet=Progress.Current?.Stats;
zqv=zqu.m_shared.m_fullAdrenalineSE;
bonus=TrinketEffects.OwnDurationInc(zqu);
// itemData has no row and zqu has it, with the same effect and stats, so zqx minus zqw comes only
// from the row.
zqw=TrinketEffects.Seconds(itemData,zqv,statSet,false);
zqx=TrinketEffects.Seconds(zqu,zqv,statSet,false);
treeDuration=((statSet!=null)?statSet.Total(Stat.TrinketDurationPct):0f);
// Scales the plain time by the ratio of the two Local values; if Local gave 1.5 with the row and
// 1.2 without, a 10 s plain time expects 12.5 s.
expected=zqw*(EffectDuration.Local(treeDuration+bonus)/EffectDuration.Local(treeDuration));
Ac(bonus>0.1f,string.Format($"t2377 the brooch's own activation row reads {{0:P0}} trinket duration (rolled {{1}})",bonus,affix.Mods[0].Rolled));
Ac(Mathf.Abs(zqx-expected)<0.05f&&zqx>zqw,string.Format($"t2377 the activation lasts {{0:0.0}} s plain, {{1:0.0}} s with the row (expected {{2:0.0}})",zqw,zqx,expected));
p.UnequipAllItems();
zqr=W(0.2f);
zqq=2;
return true;
case 2:
zqq=-1;
p.EquipItem(zqu,true);
zqr=W(0.3f);
zqq=3;
return true;
case 3:
zqq=-1;
// zqy holds the effect's name hash, or 0 if the trinket has none; removing it first makes the
// activation start from no running effect.
zqy=((zqv!=null)?zqv.NameHash():0);
p.GetSEMan().RemoveStatusEffect(zqy,true);
zqr=W(0.2f);
zqq=4;
return true;
case 4:
zqq=-1;
// zqz is the tree total before activating, compared in step 5 to show the row did not stay in the
// live totals.
zqz=Progress.Current.Stats.Total(Stat.TrinketDurationPct);
zra=TrinketEffects.Activate(p,Progress.Current.Stats);
zqr=W(0.3f);
zqq=5;
return true;
case 5:
zqq=-1;
stats=p.GetSEMan().GetStatusEffect(zqy);
// Time left is ttl minus elapsed, or 0 when no effect is running.
left=((stats!=null)?(stats.m_ttl-stats.m_time):0f);
// Requires more than the plain time plus 0.5 s, which only a duration raised by the row can give.
Ac(zra&&stats!=null&&left>zqw+0.5f,string.Format($"t2377 worn brooch activated: the effect has {{0:0.0}} s left (plain would be {{1:0.0}}, with the row {{2:0.0}})",left,zqw,zqx));
after=Progress.Current.Stats.Total(Stat.TrinketDurationPct);
Ac(Mathf.Abs(after-zqz)<0.001f,string.Format($"t2377 the row is not held as a live row during the activation: trinket duration {{0:P0}} -> {{1:P0}}",zqz,after));
p.GetSEMan().RemoveStatusEffect(zqy,true);
p.UnequipAllItems();
zqv=null;
return ToBallista();
case 6:
zqq=-1;
zqu=null;
zqs=new axh();
// Copies to an array before destroying, so BallistaPiece.All is not walked while pieces are
// removed; only this player's ballistas go.
BallistaPiece[] ballistas=BallistaPiece.All.ToArray();
foreach(BallistaPiece ballistaPiece in ballistas){
if(ballistaPiece!=null&&ballistaPiece.Builder==p.GetPlayerID()){
ZNetScene.instance.Destroy(ballistaPiece.gameObject);
}
}
equipped=Kit(Give(p,"CrossbowArbalest"));
OnHotbar(p,equipped);
// Fifty iron bolts are equipped as ammo; AfterBallista unequips them if they are still the ammo
// item.
zqu=zqt.AddItem("BoltIron",50,1,0,0L,"",false,false);
p.EquipItem(zqu,true);
zqr=W(0.3f);
zqq=7;
return true;
case 7:
zqq=-1;
zrb=Fw(p);
zqs.at=Ground(p.transform.position+zrb*3f);
p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(),zqs.at,Quaternion.LookRotation(zrb),false,false);
// Takes the last ballista that matches zqs.sjo; null is handled at step 8.
zrc=BallistaPiece.All.LastOrDefault(zqs.sjo);
zqr=W(1.6f);
zqq=8;
return true;
case 8:
zqq=-1;
if(zrc==null){
Ac(false,"t2372 set-up: no ballista");
return AfterBallista();
}
// Includes colliders on inactive children and leaves out triggers.
bodyColliders=p.GetComponentsInChildren<Collider>(true).Where((Collider c) => c!=null&&!c.isTrigger).ToArray();
Collider[] ballistaColliders=zrc.GetComponentsInChildren<Collider>(true).Where((Collider c) => c!=null&&!c.isTrigger).ToArray();
pairs=0;
ignored=0;
foreach(Collider body in bodyColliders){
foreach(Collider part in ballistaColliders){
pairs++;
// Every pair must be ignored and at least one pair must exist: 3 body colliders by 4 ballista
// colliders is 12 pairs, so 12 ignored.
if(Physics.GetIgnoreCollision(body,part)){
ignored++;
}
}
}
Ac(pairs>0&&ignored==pairs,string.Format($"t2372 the player's body ignores the ballista's colliders: {{0}}/{{1}}",ignored,pairs));
// Start 2 m behind the ballista's centre, against the facing direction, lifted 0.2 m off the
// ground.
start=Ground(zqs.at-zrb*2f);
Move(p,start+Vector3.up*0.2f);
zqr=W(0.4f);
zqq=9;
return true;
case 9:
zqq=-1;
zrd=p.GetComponent<Rigidbody>();
// zqz is reused here as the elapsed push time.
zqz=0f;
return Push();
case 10:
zqq=-1;
zqz+=Time.fixedDeltaTime;
return Push();
case 11:
zqq=-1;
zqs=null;
zqu=null;
zrc=null;
// A flat rage gain of 2 gated on the WasHit trigger, which the hit in step 13 should fire.
Rows(new Mod(Stat.RageGain,2f,false){Form=Form.Flat,Gates=new Gate[]{Gate.On(Trigger.WasHit,3f,Subject.None)}});
zqr=W(0.6f);
zqq=12;
return true;
case 12:
zqq=-1;
// God mode is turned off so the hit lands.
p.SetGodMode(false);
prefab=ZNetScene.instance.GetPrefab("Greyling");
// The greyling is spawned 3 m ahead; if the prefab is missing the hit has no attacker.
zre=((prefab!=null)?UnityEngine.Object.Instantiate(prefab,p.transform.position+Fw(p)*3f,Quaternion.identity).GetComponent<Character>():null);
zqr=W(0.3f);
zqq=13;
return true;
case 13:
zqq=-1;
zqz=Rage.Current;
zqx=Rage.Max;
hitData=new HitData{m_point=p.GetCenterPoint(),m_dir=Fw(p),m_hitType=HitData.HitType.EnemyHit};
hitData.m_damage.m_blunt=12f;
hitData.m_blockable=false;
hitData.m_dodgeable=false;
if(zre!=null){
hitData.SetAttacker(zre);
}
statSet2=Progress.Current?.Stats;
zqw=((zre!=null&&statSet2!=null)?Evasion.Chance(Evasion.Rating(p,statSet2),Evasion.Accuracy(zre)):0f);
// Counters are taken before the hit so step 14 reports only this hit's evades and dodges.
zqy=IncomingHit.Evaded;
zrf=IncomingHit.Dodged;
harmony=new Harmony("pov.selftest.inbox1119b");
// NoEvade1119b is patched in as a prefix on TryEvade for this one hit; the finally block removes
// it even if Damage throws.
harmony.Patch(AccessTools.Method(typeof(Evasion),"TryEvade"),new HarmonyMethod(typeof(SelfTest),"NoEvade1119b"));
zrg=EnergyShield.Current;
zrh=p.GetHealth();
zri=Time.time;
try{
p.Damage(hitData);
}finally{
harmony.UnpatchSelf();
}
zqr=W(0.6f);
zqq=14;
return true;
case 14:
zqq=-1;
rageAfter=Rage.Current;
Line($"  info t2390 health {zrh:0.#} -> {p.GetHealth():0.#}, evasion chance vs the greyling {zqw:P0}, evaded/dodged {IncomingHit.Evaded - zqy}/{IncomingHit.Dodged - zrf}, WasHit marked {Events.Since(Trigger.WasHit)<Time.time-zri+0.01f}, rune shield {zrg:0.#} -> {EnergyShield.Current:0.#}");
// Needs a non-zero maximum and a rise of at least 1.9, the expected 2 minus slack.
Ac(zqx>0f&&rageAfter>=zqz+1.9f,string.Format($"t2390 a creature's hit gives rage: {{0:0.#}} -> {{1:0.#}} of {{2:0}} (+2 expected)",zqz,rageAfter,zqx));
p.Heal(1000f,false);
if(zre!=null){
ZNetScene.instance.Destroy(zre.gameObject);
}
Rows();
zqr=W(0.3f);
zqq=15;
return true;
case 15:
zqq=-1;
zre=null;
Rows(new Mod(Stat.SecondSweep,1f,false));
zqr=W(0.6f);
zqq=16;
return true;
case 16:
zqq=-1;
prefab2=ZNetScene.instance.GetPrefab("TreasureChest_blackforest");
zrj=((prefab2!=null)?UnityEngine.Object.Instantiate(prefab2,Ground(p.transform.position+Fw(p)*2f),Quaternion.identity):null);
zqr=W(0.5f);
zqq=17;
return true;
case 17:
zqq=-1;
zrk=((zrj!=null)?zrj.GetComponent<Container>():null);
if(zrk==null){
Ac(false,"t2373 set-up: no world chest");
return ToEnd();
}
zrk.Interact(p,false,false);
zqr=W(0.8f);
zqq=18;
return true;
case 18:
zqq=-1;
// zrf is reused for the item count; zra records whether the inventory screen shows this chest.
zrf=zrk.GetInventory().NrOfItems();
zra=(InventoryGui.instance!=null&&InventoryGui.instance.m_currentContainer==zrk);
// Emptying the open chest is what should set its "pt.sweep.at" refill time.
zrk.GetInventory().RemoveAll();
zqr=W(0.3f);
zqq=19;
return true;
case 19:
zqq=-1;
zrl=zrk.m_nview.GetZDO();
refillAt=zrl.GetFloat("pt.sweep.at",0f);
Ac(zra&&zrf>0&&refillAt>0f,string.Format($"t2373 a world chest opened ({{0}}) with {{1}} items, emptied: refill time set {{2}} (world chest {{3}})",zra,zrf,refillAt>0f,WorldChests.IsWorld(zrk)));
// Closing the screen lets the chest stop being in use before the refill.
InventoryGui.instance.Hide();
zqr=W(0.8f);
zqq=20;
return true;
case 20:
zqq=-1;
now=ZNet.instance.GetTimeSeconds();
interval=Tunables.Of("sweep.days")*EnvMan.instance.m_dayLengthSec;
// Backdates the refill time by one interval plus 10 s so it is due: with 1 day of 1800 s and now
// 5000 s, it is set to 3190.
zrl.Set("pt.sweep.at",(float)(now-interval-10.0));
// Called by reflection; the null-conditional skips the call if the method is not found.
AccessTools.Method(typeof(Container),"CheckForChanges")?.Invoke(zrk,null);
zqr=W(0.3f);
zqq=21;
return true;
case 21:
zqq=-1;
int items=zrk.GetInventory().NrOfItems();
// A refill should add items and clear the key back to 0 or below.
Ac(items>0&&zrl.GetFloat("pt.sweep.at",0f)<=0f,string.Format($"t2373 when due the chest refills: {{0}} items (in use {{1}})",items,zrk.IsInUse()));
ZNetScene.instance.Destroy(zrj);
zrl=null;
return ToEnd();
case 22:
zqq=-1;
zrj=null;
zrk=null;
Clear(p);
Rows();
Line("  inbox1119b: "+((acBad==0)?"OK":(acBad+" FAIL(s)"))+"; errors: "+ErrStop());
return false;
}
}
private bool ToBallista(){
Clear(p);
Rows();
zqr=W(0.3f);
zqq=6;
return true;
}
private bool Push(){
// Pushes for 1.5 s at 3 m/s, the 4.5 m named in the message.
if(zqz<1.5f){
if(zrd!=null){
zrd.MovePosition(zrd.position+zrb*3f*Time.fixedDeltaTime);
}
// Yields WaitForFixedUpdate so each push follows a physics step.
zqr=new WaitForFixedUpdate();
zqq=10;
return true;
}
// Measured along the push direction; starting 2 m behind, a full 4.5 m push ends about 2.5 m past
// the centre, and the check needs only 0.3 m.
float past=Vector3.Dot(p.transform.position-zqs.at,zrb);
Ac(past>0.3f,string.Format($"t2372 pushed 4.5 m through the ballista: {{0:0.0}} m past its centre",past));
ZNetScene.instance.Destroy(zrc.gameObject);
zrd=null;
return AfterBallista();
}
private bool AfterBallista(){
// Compares references so only this bolt stack is unequipped.
if((object)p.GetAmmoItem()==(object)zqu){
p.UnequipItem(zqu,false);
}
Clear(p);
zqr=W(0.3f);
zqq=11;
return true;
}
private bool ToEnd(){
Rows();
zqr=W(0.3f);
zqq=22;
return true;
}
object IEnumerator<object>.Current=>zqr;
[DebuggerHidden]
void IEnumerator.Reset(){
// Restarting is unsupported; a new instance is needed.
throw new NotSupportedException();
}
object IEnumerator.Current=>zqr;
}
private sealed partial class bso:IEnumerator<object>,IEnumerator,IDisposable{
private int zrm;
private object zrn;
public Player p;
axi zro;
axj zrp;
axk zrq;
axl zrr;
Vector3 zrs;
GameObject zrt;
CookingStation zru;
Piece zrv;
Plant zrw;
float zrx;
bool zry;
int zrz;
int zsa;
bool zsb;
bool zsc;
ItemDrop.ItemData zsd;
GameObject zse;
string zsf;
PassiveTree.RunicCraft.TinMist zsg;
Inventory zsh;
ZDO zsi;
ZNetScene zsj;
[DebuggerHidden]
public bso(int state){
zrm=state;
}
[DebuggerHidden]
void IDisposable.Dispose(){
int state=zrm;
// Only states -3 and 8 call zsk before the fields are cleared.
if(state==-3||state==8){
try{
}finally{
zsk();
}
}
zro=null;
zrp=default(axj);
zrq=default(axk);
zrr=null;
zrt=null;
zru=null;
zrv=null;
zrw=null;
zsd=null;
zse=null;
zsf=null;
zsg=null;
zsh=null;
zsi=null;
zsj=null;
// -2 marks the enumerator as disposed.
zrm=-2;
}
}
    }
}
