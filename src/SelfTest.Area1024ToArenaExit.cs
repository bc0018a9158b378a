/*
 * Runs two coroutine self-tests that log failures as lines and end with the error count gathered
 * since ErrStart. The first fires a staff fireball under four stat setups and checks that the
 * explosion and its burning ground double in size. The second opens a hall-map run, waits in its
 * arena, and checks that the way-back prop stays shut until the run's status is set, then opens.
 * Both undo their changes in finally blocks.
 */
using System; using System.Linq; using System.Collections; using System.Collections.Generic; using System.Reflection; using UnityEngine; using HarmonyLib; using Jotunn.Managers; using PassiveTree.Encounters; using PassiveTree.Encounters.HallMaps;
using Object = UnityEngine.Object;

namespace PassiveTree {
public static partial class SelfTest {
static IEnumerator Area1024Step(Player p){
 ErrStart(); int bad=0;
 // Failures are counted rather than thrown, so later modes still run after a failed check.
 void Acx(bool ok,string what){if(!ok){bad++;Line("    FAIL "+what);}}
 Clear(p); Rows();
 var push=GiveRaw(p,"StaffFireball");
 var proj=push?.m_shared.m_attack.m_attackProjectile;
 var pp=proj?proj.GetComponent<Projectile>():null;
 // The radius may sit on the projectile itself or only on the Aoe it spawns on hit, and the checks
 // use whichever exists.
 var ppAoe=pp?pp.m_spawnOnHit!=null?pp.m_spawnOnHit.GetComponentInChildren<Aoe>(true):null:null;
 Acx(pp!=null && (pp.m_aoe>0f||ppAoe!=null),"t1727 real fireball area exists");
 if(pp!=null){
  var h=new HarmonyLib.Harmony("pov.selftest.area1024");
  // While t1223On is set, the postfix records each explosion's radius in t1223Blasts, and finally
  // unpatches even if the coroutine ends early.
  h.Patch(AccessTools.Method(typeof(Aoe),"Setup",null,null),postfix:new HarmonyLib.HarmonyMethod(typeof(SelfTest),nameof(T1223AoePost)));
  t1223On=true;
  try{
  for(int mode=0;mode<4;mode++){
   foreach(var old in GroundEffects.All.ToArray())if(old!=null)GroundEffects.Remove(old);
   // Mode 0 adds a zero-valued mod, so nothing should grow. Modes 1 to 3 add 1 and expect a
   // doubled radius, limited to spells in mode 2 and gated on full eitr in mode 3.
   var up=new Mod(Stat.CreateGround,mode==0?0f:1f,false);
   if(mode==2)up.Overs=new[]{Subject.Spell};
   if(mode==3)up.Gates=new[]{new Gate(Condition.FullEitr,0f)};
   Rows(new Mod(Stat.MaxEitrFlat,1000f){Form=Form.Flat},up,new Mod(Stat.CreateGround,1f){Form=Form.Flat,Overs=new[]{Subject.Spell,Subject.Fire}});
   // Filling eitr after raising its cap keeps mode 3's full-eitr gate met.
   Effects.RecomputeFood(p);p.AddEitr(99999f);yield return W(0.5f);
   t1223Blasts.Clear();var at=p.transform.position+p.transform.forward*10f;at.y=TgGround(at);
   var hit=Shoot(p,push,null,proj,at+Vector3.up*5,Vector3.down*30);
   float hitAoe=hit?hit.m_aoe:-1f;
   yield return W(1.5f);
   float e=mode!=0?2f:1f;
   float f=t1223Blasts.Count>0?t1223Blasts[0].Item2:-1f;
   // For example, a base radius of 3 must read 6 within 0.01 in modes 1 to 3. A missing explosion
   // gives -1 and fails.
   bool g=pp.m_aoe>0f?Mathf.Abs(hitAoe-pp.m_aoe*e)<.01f:(ppAoe!=null&&Mathf.Abs(f-ppAoe.m_radius*e)<.01f);
   Acx(g,$"t1727 mode {mode} (base/global/spell/full-eitr): projectile radius {hitAoe:0.00}, expected {pp.m_aoe*e:0.00}; separate explosion {f:0.00}");
   var gr=GroundEffects.All.FirstOrDefault(q=>q!=null&&q.Source==GroundSource.Spell);
   Acx(gr!=null&&Mathf.Abs(gr.Radius-Tunables.Of("groundfield.radius")*e)<.01f,$"t1727 ground mode {mode}: {GroundEffects.LastImpact}, found {gr!=null}");
   if(hit!=null)ZNetScene.instance.Destroy(hit.gameObject);hit=null;
  }
  }finally{
  t1223On=false;h.UnpatchSelf();
  foreach(var old in GroundEffects.All.ToArray())if(old!=null)GroundEffects.Remove(old);
  }
 }
 Clear(p);Rows();
 Line("  area1024: "+(bad==0?"OK":bad+" problem(s)")); Line("  errors: "+ErrStop());
}

static IEnumerator ArenaExitStep(Player p){
 ErrStart(); acBad=0;
 Clear(p);
 p.SetGodMode(true);
 yield return ToArena(p);
 // Re-read because the arena trip may replace the player instance.
 HmPurgeMine(p);p=Player.m_localPlayer;
 long pid=p.GetPlayerID();Vector3 back=p.transform.position;
 try{
 HallMapRun run=null;
 HallMapProp Way()=>HmWayBack(run);
 var deep=HmDeepMap();
 var la=HmLaunch(deep,pid);Ac(la.ok,"a run launched: "+la.reason);
 run=null;
 yield return HmEnterLobby(p,deep,x=>run=x);
 Ac(run!=null,"the run's lobby is here");if(run==null)yield break;
 run.MoveTo(HallMapRun.Dest.ArenaSafe);
 // Polls every quarter second, for up to 40 seconds.
 HallMapProp ret=null;float i=0;
 while(i<40f&&ret==null){ret=Way();yield return W(.25f);i+=.25f;};
 Ac(ret!=null,"the way back stands in the arena before the fight");
 if(ret==null)yield break;
 yield return W(1f);
 // Fetched again to catch the prop being removed along with the arena's props.
 ret=Way();
 if(ret==null){Ac(false,"the way back went away with the arena's props");yield break;}
 Ac(ret.ShownState==0&&ret.GetHoverText().Contains(L.Id("enc.hmap.exit-sealed","It opens when the guardian falls")),$"shut while the guardian lives: state {ret.ShownState}, «{ret.GetHoverText().Replace('\n',' ')}»");
 bool h=Physics.Raycast(ret.transform.position+Vector3.up*1.5f,Vector3.down,out var wh,3f,-1,QueryTriggerInteraction.Ignore);
 // A ray that misses gives 99, which fails the floor check.
 float dh=h?ret.transform.position.y-wh.point.y:99;
 Ac(h&&Mathf.Abs(dh)<.6f,$"stands on the floor beside the altar: {dh:0.00} m above the ground under it");
 Player.m_localPlayer.transform.position=ret.transform.position-ret.transform.forward*4f+Vector3.up*ArenaBumpsMax;
 yield return W(1f);
 UnityEngine.ScreenCapture.CaptureScreenshot((string.IsNullOrEmpty(Out)?"pov-shot":Out)+"-arenaexit-shut.png");
 yield return W(.5f);
 // Ownership comes first so this client can write status 4 to the run's ZDO.
 var zn=run.GetComponent<ZNetView>();zn.ClaimOwnership();zn.GetZDO().Set("hm.status",4);
 ret=null;i=0;while(i<10f){ret=Way();if(ret!=null&&ret.ShownState==1)break;yield return W(.25f);i+=.25f;};
 Ac(ret!=null&&ret.ShownState==1&&ret.GetHoverText().Contains(L.Id("enc.hmap.use.back","Back to the lobby")),$"open once the guardian has fallen: state {ret?.ShownState}");
 yield return W(1f);
 UnityEngine.ScreenCapture.CaptureScreenshot((string.IsNullOrEmpty(Out)?"pov-shot":Out)+"-arenaexit-open.png");
 yield return W(.5f);
 }finally{
 // A player still above 3000 m is sent back to the saved start point.
 var lp=Player.m_localPlayer;if(lp!=null){lp.SetGodMode(false);if(lp.transform.position.y>3000f)lp.TeleportTo(back+Vector3.up,Quaternion.identity,true);HmPurgeMine(lp);}
 Line("  arenaexit: "+(acBad==0?"OK":acBad+" problem(s)")+"; errors: "+ErrStop());
 }
}
}
}
