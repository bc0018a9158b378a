/*
 * Runs a coroutine that checks a secondary two-handed attack against three spawned, high-health
 * targets. It then finds the location whose prefab is DN_Bossroom, travels there, and goes in and
 * out through its linked gates twice. Each check feeds the shared failure count through the local
 * Check helper and logs one line. The player is brought back to the saved position and rotation
 * before the tally and collected errors are logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest {
 private static IEnumerator World533Step(Player p){ErrStart();int bad=0;
  void Check(bool ok,string what){if(!ok)bad++;Line((ok?"  ok ":"  FAIL ")+what);}
  Clear(p);
  Rows(new Mod(Stat.MasterySlam1,1,false),new Mod(Stat.AreaPct,1.1f,false));
  p.SetGodMode(true);yield return ToArena(p);
  ItemDrop.ItemData ax=GiveRaw(p,"Battleaxe");yield return Wield(p,ax,4);
  // Targets sit two units ahead, shifted sideways by -1.3, 0 and +1.3 units for i = 0, 1, 2, and
  // face the player; a failed spawn is simply skipped, so the count check below then fails.
  List<Character> at=new();for(int i=0;i<3;i++){Character c=RcSpawn(new[]{"Boar","Greydwarf","Skeleton"}[i],p.transform.position+p.transform.forward*2+p.transform.right*(i-1)*1.3f,-p.transform.forward);if(c!=null){
   c.SetMaxHealth(100000);c.SetHealth(100000);at.Add(c);}}
  yield return W(.6f);Calm(at);
  // Health is snapshotted before the swing; stamina and eitr are topped up so the attack is not
  // refused for lack of resources.
  float[] bq=at.Select(c=>c.GetHealth()).ToArray();p.AddStamina(99999);p.AddEitr(99999);bool ab=p.StartAttack(null,true);yield return W(3);
  // Each target must lose more than 200 health, e.g. 100000 down to below 99800; a target that
  // became null counts as hit.
  Check(ab&&at.Count==3&&at.Select((c,i)=>c==null||c.GetHealth()<bq[i]-200f).All(v=>v),"t1711 native two-handed axe ground slam hits boar, greydwarf and skeleton: "+string.Join(",",at.Select((c,i)=>c==null?"root nulled":c.m_name+" "+(bq[i]-c.GetHealth()))));
  foreach(Character c in at){if(c!=null)ZNetScene.instance.Destroy(c.gameObject);}Clear(p);Rows();
  // LocationInstance is a struct, so with no match FirstOrDefault returns a default whose
  // m_location is null, which the next check tests.
  Vector3 bo=p.transform.position;Quaternion br=p.transform.rotation;ZoneSystem.LocationInstance al=ZoneSystem.instance.m_locationInstances.Values.FirstOrDefault(li=>li.m_location?.m_prefabName=="DN_Bossroom");
  Check(al.m_location!=null,"t1713 actual Kall dungeon location exists in test world");
  if(al.m_location!=null){
   bool z=p.TeleportTo(al.m_position+Vector3.up*2,br,true);float t=Time.realtimeSinceStartup;
   // Polls every 0.2 seconds, giving up after 40 real seconds.
   while(p.IsTeleporting()&&Time.realtimeSinceStartup-t<40){yield return W(.2f);}
   yield return W(3);Teleport[] teleports=UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None);
   Line($"  t1713 location {al.m_position}, arrived {p.transform.position}, distant start={z}, teleporting={p.IsTeleporting()}, loaded native teleports={teleports.Length}");
   foreach(Teleport t0 in teleports.Take(8))Line($"  t1713 native gate {t0.name} at {t0.transform.position} -> {(t0.m_targetPoint==null?"unlinked":t0.m_targetPoint.transform.position.ToString())}");
   // The lowest linked gate is taken as the entrance, and its target point serves as the exit.
   Teleport e=teleports.Where(t=>t!=null&&t.m_targetPoint!=null).OrderBy(t=>t.transform.position.y).FirstOrDefault();
   Check(z&&e!=null,"t1713 Kall's native dungeon entrance and linked exit loaded");
   if(e!=null)for(int i=0;i<2;i++){bool d=e.Interact(p,false,false);t=Time.realtimeSinceStartup;while(p.IsTeleporting()&&Time.realtimeSinceStartup-t<35){yield return W(.2f);}
    // The loop waits up to 35 seconds but a pass needs under 29, so a slow teleport is still
    // measured and reported; the player must also end within GbClear of the exit point.
    float dt=Time.realtimeSinceStartup-t;Check(d&&!p.IsTeleporting()&&dt<29&&Vector3.Distance(p.transform.position,e.m_targetPoint.transform.position)<GbClear,$"t1713 Kall entry {i+1}: {dt:0.0}s, y={p.transform.position.y:0.0}");
    if(i==0){yield return Shot("kall-inside",.6f);}
    yield return W(2);bool x=e.m_targetPoint.Interact(p,false,false);t=Time.realtimeSinceStartup;while(p.IsTeleporting()&&Time.realtimeSinceStartup-t<35){yield return W(.2f);}
    dt=Time.realtimeSinceStartup-t;Check(x&&!p.IsTeleporting()&&dt<29&&Vector3.Distance(p.transform.position,e.transform.position)<GbClear,$"t1713 Kall exit {i+1}: {dt:0.0}s, y={p.transform.position.y:0.0}");
    yield return W(2);}
   // Returns to the saved pose whatever the gate results were.
   p.TeleportTo(bo,br,true);t=Time.realtimeSinceStartup;while(p.IsTeleporting()&&Time.realtimeSinceStartup-t<40){yield return W(.2f);}
  }
  Clear(p);Rows();Line("  world533: "+(bad==0?"OK":bad+" problem(s)"));Line("  errors: "+ErrStop());
 }
}
