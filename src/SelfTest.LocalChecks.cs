/*
 * Shared helpers for an in-game self-test. Small holder structs and classes carry a failure
 * counter, plus any state a check needs. The caller passes them by ref to overloaded Check
 * methods, so each failed condition raises the caller's count and prints an indented line through
 * Line. The other helpers build test items by cloning prefab item data, write loot envelopes onto
 * items, spawn or place objects near the player, and simulate ailment ticks. They also parse
 * damage-probe tooltip text and queue stat rows through Rows. Coroutines poll arena counters or a
 * networked character position, with a time limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Loot;
using System.Runtime.CompilerServices;
namespace PassiveTree{public static partial class SelfTest{
        // Closure state of the local checks below, as the decompiler split them out.
        private struct abo { public int bad; }
        /// <summary>
        /// A holder with only a bad field exists so that one Check overload can tally failures into
        /// it; passing it by ref lets the caller see the incremented count afterwards.
        /// </summary>
        private struct acf { public int bad; }
        private struct acz { public int bad; }
        private struct ada { public int bad; }
        private struct ave { public int bad; }
        private struct avt { public int bad; }
        private struct aya { public int bad; }
        private struct ayu { public int bad; }
        private struct azt { public int bad; }
        private struct baa { public int bad; }
        private struct bao { public int bad; }
        private struct bbi { public int bad; }
        private struct bcn { public int bad; }
        private struct fu { public int bad; }
        private struct gf { public int bad; }
        private struct mv { public int bad; }
        /// <summary>
        /// Holds the player whose max eitr SetGems reads after the gem board changes.
        /// </summary>
        private struct adi { public Player p; }
        /// <summary>
        /// Holds the player, crossbow item and piece shared by the ballista helpers.
        /// </summary>
        private struct adq { public Player p; public ItemDrop.ItemData xbow; public Piece piece; }
        /// <summary>
        /// Layer mask that OpenSky casts against.
        /// </summary>
        private struct aea { public int open; }
        private struct aed { public GameObject pf; }
        private struct lw { public int bad; public Character troll; }
        /// <summary>
        /// Centre and squared radius for InRadius, so no square root is taken; a radius of 3 is
        /// stored as 9.
        /// </summary>
        private struct yg { public Vector3 at; public float r2; }
        /// <summary>
        /// The rng is handed to LootRoller.Rematerialize in WriteAffix.
        /// </summary>
        private struct bcp { public int bad; public System.Random rng; }
        private struct bct { public int bad; }
        /// <summary>
        /// MakeStack uses Item2 as the custom-data key for the bonus.
        /// </summary>
        private struct bcu { public (string, string) pair; }
        private struct bcv { public GameObject pf; }
        private struct bcx { public int bad; }
        /// <summary>
        /// Field accessor that HitTroll uses to zero and then read a character's stagger value.
        /// </summary>
        private struct ly { public AccessTools.FieldRef<Character, float> stag; }
        private struct ml { public int bad; }
        private sealed partial class aus { public int bad; public Player p; public List<GameObject> made; }
        private partial struct awe { public int bad; }
        sealed partial class iv { public int bad; public System.Random rng; }
/// <summary>
/// The offset is in world axes and does not follow where the player faces: 8 units along +Z and x
/// units along +X from the player.
/// </summary>
private static GameObject SpawnAhead(string id,float x,ref aus a){var g=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(id),a.p.transform.position+Vector3.forward*8+Vector3.right*x,Quaternion.identity);a.made.Add(g);return g;}
/// <summary>
/// A false condition increments bad and prints the text with " ! FAIL" appended; a true one prints
/// only the indented text.
/// </summary>
private static void Check(bool ok,string text,ref ave a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
private static void Check(bool ok,string text,ref avt a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
private static void Check(bool ok,string text,ref awe a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
private static void Check(bool ok,string s,ref aya a){if(!ok)a.bad++;Line("  "+s+(ok?"":" ! FAIL"));}
private static void Check(bool ok,string text,ref ayu a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
private static void Check(bool ok,string text,ref azt a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
private static void Check(bool ok,string text,ref baa a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
/// <summary>
/// Vector3 is a struct, so zeroing y changes only the local copy that is returned.
/// </summary>
internal static Vector3 Flatten(Vector3 v){v.y=0;return v;}
private static void Check(bool ok,string text,ref bao a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
private static void Check(bool ok,string s,ref bbi a){if(!ok)a.bad++;Line("  "+s+(ok?"":" ! FAIL"));}
private static void Check(bool ok,string s,ref bcn a){if(!ok)a.bad++;Line("  "+s+(ok?"":" ! FAIL"));}
private static void Check(bool ok,string text,ref bcp a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
/// <summary>
/// Uses tier T4 if the affix has one, otherwise its first tier. The rolled mod is written as the
/// only affix of a fresh envelope with item level 200, and it is returned so the caller can compare
/// against it.
/// </summary>
private static GearEnvelope.Affix WriteAffix(ItemDrop.ItemData item,string id,ref bcp a){var d=LootCatalog.Find(id);var tr=d.Tiers.Find(t=>t.Id=="T4")??d.Tiers[0];var m=LootRoller.Rematerialize(d,tr,ItemTags.Of(item),a.rng);new GearEnvelope{Guid="speed-test",Origin="selftest",ItemLevel=200,Affixes={m}}.Write(item);return m;}
private static void Check(bool ok,string text,ref bct a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
/// <summary>
/// Clones the prefab's item data as a stack of 2; with bonus set, it writes "0.3" under the pair's
/// second string.
/// </summary>
private static ItemDrop.ItemData MakeStack(bool bonus,ref bcu a,ref bcv b){var d=b.pf.GetComponent<ItemDrop>().m_itemData.Clone();d.m_dropPrefab=b.pf;d.m_stack=2;if(bonus)d.m_customData[a.pair.Item2]="0.3";return d;}
private static void Check(bool ok,string s,ref bcx a){if(!ok)a.bad++;Line("  "+s+(ok?"":" ! FAIL"));}
private static void Check(bool ok,string text,ref fu a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
/// <summary>
/// Unlike Check, this puts the verdict first, as "OK   " or "FAIL ", before the text.
/// </summary>
private static void CheckOk(bool ok,string what,ref gf a){if(!ok)a.bad++;Line("  "+(ok?"OK   ":"FAIL ")+what);}
/// <summary>
/// Steps the packet in 0.05 s increments until Left is no longer positive, with a cap of 10000
/// steps. Owed is summed and then reset after each step, so each step is counted once. ticks
/// accumulates simulated seconds, not the number of steps.
/// </summary>
internal static float AccrueTotal(float dps,float seconds,out float ticks){var src=new DamagingAilments.Packet{Dps=dps,Left=seconds};var owed=0f;ticks=0;for(var i=0;i<10000&&src.Left>0;i++){DamagingAilments.Accrue(src,0.05f,1f);owed+=src.Owed;src.Owed=0;ticks+=0.05f;}return owed;}
/// <summary>
/// Uses tier T6, else the first tier. With no tiers, the magnitude falls back to 10 × Scale, and
/// Scale 0.5 gives 5. The shape's Overs apply only when the template's own Overs is null or empty.
/// The mod texts are joined with AgComma.
/// </summary>
internal static string DescribeAffix(LootCatalog.AffixDef d){var t=d.Tiers.FirstOrDefault(x=>x.Id=="T6")??d.Tiers.FirstOrDefault();var parts=new List<string>();foreach(var m in d.Mods){var w=new Mod(m.Stat,(t?.Max??10)*m.Scale,false){Form=m.Form,Overs=m.Overs};if(m.HasShape){var s=m.Shape;w.Gates=s.Gates;w.From=s.From;w.Source=s.Source;w.Per=s.Per;w.Count=s.Count;w.Cooldown=s.Cooldown;w.Cap=s.Cap;if(w.Overs==null||w.Overs.Length==0)if(s.Overs!=null)w.Overs=s.Overs;}parts.Add(StatText.DescribeMod(w));}return string.Join(AgComma,parts.ToArray());}
/// <summary>
/// Returns null when the prefab is missing or has no ItemDrop. Setting m_dropPrefab ties the clone
/// back to its prefab.
/// </summary>
internal static ItemDrop.ItemData CloneItem(string id){var pf=ObjectDB.instance.GetItemPrefab(id);var drop=pf!=null?pf.GetComponent<ItemDrop>():null;if(drop==null)return null;var d=drop.m_itemData.Clone();d.m_dropPrefab=pf;return d;}
internal static bool NotCasterOrWeapon(string id){return!id.StartsWith("caster.")&&!id.StartsWith("weapon.");}
internal static ItemDrop.ItemData CloneDrop(string id){var pf=ObjectDB.instance.GetItemPrefab(id);var drop=pf!=null?pf.GetComponent<ItemDrop>():null;if(drop==null)return null;var d=drop.m_itemData.Clone();d.m_dropPrefab=pf;return d;}
/// <summary>
/// Counts distinct groups among the defs at this place; groups A, A and B give 2.
/// </summary>
internal static int GroupCount(IEnumerable<LootCatalog.AffixDef>l,LootCatalog.Place pl){return l.Where(d=>d.Place==pl).Select(d=>d.Group).Distinct().Count();}
/// <summary>
/// &amp;&amp; binds tighter than ||, so this is true when either the template's Overs or its
/// shape's Overs contains Minion.
/// </summary>
internal static bool TouchesMinion(LootCatalog.ModTemplate m){return m.Overs!=null&&System.Array.IndexOf(m.Overs,Subject.Minion)>=0||m.HasShape&&m.Shape.Overs!=null&&System.Array.IndexOf(m.Shape.Overs,Subject.Minion)>=0;}
/// <summary>
/// Has no null guard, unlike CloneItem. It resets the stack to 1 and gives the clone a new empty
/// custom-data dictionary.
/// </summary>
internal static ItemDrop.ItemData CleanItem(string prefab){var pf=ObjectDB.instance.GetItemPrefab(prefab);var d=pf.GetComponent<ItemDrop>().m_itemData.Clone();d.m_dropPrefab=pf;d.m_stack=1;d.m_customData=new Dictionary<string,string>();return d;}
/// <summary>
/// An item with no envelope adds nothing. Each affix that Closed accepts raises bad once and is
/// logged with its def and tier.
/// </summary>
private static void CountClosed(ItemDrop.ItemData it,string how,ref iv a){var env=GearEnvelope.Of(it);if(env==null)return;foreach(var m in env.Affixes)if(Closed(m)){a.bad++;Line("    "+how+" gave "+m.Def+":"+m.Tier);}}
/// <summary>
/// Writes a fresh envelope with a random guid and item level 9999, then sets the rarity.
/// </summary>
private static void Stamp(ItemDrop.ItemData it,ItemRarity r,ref iv a){new GearEnvelope{Guid="at"+a.rng.Next(),Origin="selftest",ItemLevel=9999}.Write(it);Rarity.Set(it,r);}
private static void Check(bool ok,string s,ref lw a){if(!ok)a.bad++;Line("  "+s+(ok?"":"  ! FAIL"));}
internal static bool NearEps(float a,float b,float eps){return Mathf.Abs(a-b)<=eps;}
internal static DamagingAilments.Packet Packet(long from,Subject k,float dps,float left){return new DamagingAilments.Packet{FromId=from,Kind=k,Dps=dps,Left=left};}
/// <summary>
/// Health and stagger are reset before each hit, so that successive calls measure independently. A
/// tick deals 20 poison as a Poisoned hit; otherwise it deals 20 blunt as a PlayerHit. Returns the
/// health lost and the stagger afterwards.
/// </summary>
private static (float,float)HitTroll(bool tick,ref lw a,ref ly b){a.troll.SetHealth(a.troll.GetMaxHealth());b.stag(a.troll)=0f;var h=a.troll.GetHealth();var hit=new HitData{m_point=a.troll.GetCenterPoint(),m_staggerMultiplier=1f,m_hitType=tick?HitData.HitType.Poisoned:HitData.HitType.PlayerHit};if(tick)hit.m_damage.m_poison=20f;else hit.m_damage.m_blunt=20f;a.troll.ApplyDamage(hit,false,false,HitData.DamageModifier.Normal);return(h-a.troll.GetHealth(),b.stag(a.troll));}
private static void Check(bool ok,string text,ref ml a){if(!ok)a.bad++;Line("  "+text+(ok?"":"  ! FAIL"));}
private static void Check(bool ok,string text,ref mv a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
internal static string LocalName(ItemDrop.ItemData it){return Localization.instance.Localize(it.m_shared.m_name);}
/// <summary>
/// Matches lines that are neither row groups nor notes, by localized item name; PreviewLineCount
/// counts the same matches.
/// </summary>
internal static Preview.Line PreviewLine(ItemDrop.ItemData it){return Preview.Lines.FirstOrDefault(l=>l.Rows==null&&!l.Note&&l.Name==LocalName(it));}
internal static int PreviewLineCount(ItemDrop.ItemData it){return Preview.Lines.Count(l=>l.Rows==null&&!l.Note&&l.Name==LocalName(it));}
/// <summary>
/// First tries "total N" at the start, then "| word N" anywhere; either may be followed by a signed
/// bonus that uses "+" or the Unicode minus "−". "total 120 −15" gives (120, -15). No match gives
/// (-1, 0), and null is treated as empty.
/// </summary>
internal static(int,int)ParseProbe(string probe){var m=System.Text.RegularExpressions.Regex.Match(probe??"","^total (\\d+)(?: ([+−])(\\d+))?");if(!m.Success)m=System.Text.RegularExpressions.Regex.Match(probe??"","\\| \\w+ (\\d+)(?: ([+−])(\\d+))?");if(!m.Success)return(-1,0);var bonus=m.Groups[3].Success?int.Parse(m.Groups[3].Value)*(m.Groups[2].Value=="+"?1:-1):0;return(int.Parse(m.Groups[1].Value),bonus);}
/// <summary>
/// (120, -15) gives 105 × SkillCenter. An unparsable probe gives -1.
/// </summary>
internal static float ProbedDamage(ItemDrop.ItemData it){var p=ParseProbe(PassiveTree.UI.ItemTooltip.DamageProbe(it));var tot=p.Item1;var bonus=p.Item2;if(tot>=0)return(tot+bonus)*StatText.SkillCenter(it.m_shared.m_skillType,Progress.Current?.Stats,it);return-1f;}
internal static bool WithinDelta(float a,float b,float d){return Mathf.Abs(a-b)<=d;}
/// <summary>
/// Compares the squared length of the offset from the centre, after RcFlat, with r2.
/// </summary>
private static bool InRadius(Vector3 v,ref yg a){return RcFlat(v-a.at).sqrMagnitude<=a.r2;}
/// <summary>
/// Yields one frame at a time until SeriesMade differs from before or 1.5 s of frame time has
/// passed; the caller then reads the counter itself.
/// </summary>
internal static System.Collections.IEnumerator WaitSeries(int before){
for(float t=0;t<1.5f&&ArenaSpearman.SeriesMade==before;t+=Time.deltaTime)yield return null;
}
internal static string SeenCues(EchoFx.Cue c){List<string>l;if(!EchoFx.Seen.TryGetValue(c,out l)||l.Count<=0)return"";return string.Join(",",l.Distinct());}
internal static void ClearCues(){EchoFx.Seen.Clear();}
/// <summary>
/// Returns 0 when no hits are recorded, which avoids dividing by zero.
/// </summary>
internal static float AvgDamage(){return ArenaSpearman.DamageHits<=0?0f:ArenaSpearman.DamageSum/ArenaSpearman.DamageHits;}
/// <summary>
/// Polls every 0.1 s for up to 6 s until the character exists and is within 0.6 of res.At; a zero
/// At needs only the character to exist. It then logs both positions and the time elapsed.
/// </summary>
internal static System.Collections.IEnumerator Follow(SelfTest.NetQAResult res){
var c=CharacterOf(res.Id);var t0=Time.time;
while(Time.time-t0<6&&(c==null||(res.At!=Vector3.zero&&Vector3.Distance(c.transform.position,res.At)>0.6f))){yield return W(0.1f);c=CharacterOf(res.Id);}
Line(string.Format("  {0}: B has it at {1}, this client at {2} after {3:0.0} s",res.Id,res.At.ToString("F1"),c!=null?c.transform.position.ToString("F1"):"nowhere",Time.time-t0));
}
/// <summary>
/// Gives the target's name and ZDOID, or AgNone when there is no target.
/// </summary>
internal static string LastTargetText(){return ArenaSpearman.LastTarget!=null?string.Format("{0} {1}",ArenaSpearman.LastTarget.m_name,ArenaSpearman.LastTarget.GetZDOID()):AgNone;}
private static void Check(bool ok,string s,ref abo a){if(!ok)a.bad++;Line("  "+s+(ok?"":"  ! FAIL"));}
private static void Check(bool ok,string s,ref acf a){if(!ok)a.bad++;Line("  "+s+(ok?"":"  ! FAIL"));}
/// <summary>
/// Has no null guard for a missing prefab or ItemDrop.
/// </summary>
internal static float BaseCombatDamage(string id){return ItemAscension.CombatDamage(ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData.m_shared.m_damages);}
/// <summary>
/// CheckRun and CheckFx tally into the static qbad instead of a holder.
/// </summary>
internal static void CheckRun(bool ok,string s){if(!ok)qbad++;Line("  "+s+(ok?"":"  ! FAIL"));}
internal static void CheckFx(bool ok,string s){if(!ok)qbad++;Line("  "+s+(ok?"":"  ! FAIL"));}
/// <summary>
/// The effect is the Rows call; the return value is always 0.
/// </summary>
internal static float AftershockRows(float area){
Rows(new Mod(Stat.AftershockChance,1,false){Overs=new[]{Subject.Slam}},new Mod(Stat.AreaPct,area,false){Form=Form.Inc});return 0f;
}
internal static float LeapRows(float dist){
Rows(new Mod(Stat.GiantLeap,1,false){Overs=new[]{Subject.Clubs}},new Mod(Stat.HeavyLanding,1,false),new Mod(Stat.LeapDistancePct,dist,false){Form=Form.Inc,Overs=new[]{Subject.AltAttack}});return 0f;
}
internal static float PinRows(float kb){
Rows(new Mod(Stat.PinAgainstWall,1,false),new Mod(Stat.KnockbackPct,kb,false){Form=Form.Inc});return 0f;
}
internal static float LinkRows(float dmg,float transfer){
Rows(new Mod(Stat.MasteryLink2,1,false),new Mod(Stat.LinkPersistence,1,false),new Mod(Stat.LinkGraceSeconds,120,false),new Mod(Stat.MaxEitrFlat,400,false){Form=Form.Flat},new Mod(Stat.MaxHealthFlat,1500,false){Form=Form.Flat},new Mod(Stat.LinkSpectralWeapon,1,false),new Mod(Stat.DamagePct,dmg,false){Form=Form.Inc,Overs=new[]{Subject.Attack}},new Mod(Stat.LinkTransferPct,transfer,false){Form=Form.More});return 0f;
}
private static void Check(bool ok,string t,ref acz a){if(!ok)a.bad++;Line("  "+t+(ok?"":"  ! FAIL"));}
private static void Check(bool ok,string t,ref ada a){if(!ok)a.bad++;Line("  "+t+(ok?"":"  ! FAIL"));}
private static void Check(bool ok,string text,ref AscStatsTally a){if(!ok)a.bad++;Line("  "+text+(ok?"":" ! FAIL"));}
internal static string Describe(ItemDrop.ItemData it){return it!=null?(it.m_dropPrefab!=null?it.m_dropPrefab.name:it.m_shared.m_name)+" q"+it.m_quality:"null";}
/// <summary>
/// Returns the child named "New" if one exists, else t itself; a null t gives null.
/// </summary>
internal static Transform InstanceRoot(Transform t){return t!=null?t.Find("New")??t:null;}
/// <summary>
/// The board is set and the cached stats are invalidated first. Then max eitr is read for its side
/// effect only, and its value is discarded, before the aura scheme is notified.
/// </summary>
private static void SetGems(string[]gems,ref adi a){
PassiveTree.Gems.GemPlayer.TestSet(AfBoard(gems));PassiveTree.Gems.GemPlayer.Invalidate();
a.p.GetMaxEitr();
PassiveTree.Gems.GemAuras.SchemeChanged();
}
internal static float RockHealth(MineRock5 r){
// Returns -1 without a rock or hit areas. Negative area health is clamped to 0, so destroyed areas
// add nothing.
if(r==null||r.m_hitAreas==null)return-1;
return r.m_hitAreas.Sum(a=>Mathf.Max(0,a.m_health));
}
internal static bool Approx(float a,float b,float d=0.05f){return Mathf.Abs(a-b)<=d;}
/// <summary>
/// Calls Ballista.Take on each call.
/// </summary>
private static float BallistaLifetime(ref adq a){return Ballista.Take(a.p,a.xbow,null).Lifetime;}
private static float BallistaDurability(ref adq a){return Ballista.Take(a.p,a.xbow,null).Durability;}
/// <summary>
/// Places the piece on the ground 4 units ahead, facing the player's forward. It returns the last
/// registered ballista within √2 (about 1.41) of that spot, or null.
/// </summary>
private static BallistaPiece PlaceBallista(ref adq a){
var at=Ground(a.p.transform.position+a.p.transform.forward*4f);
a.p.PlacePiece(a.piece,at,Quaternion.LookRotation(a.p.transform.forward),false,false);
return BallistaPiece.All.LastOrDefault(x=>x!=null&&(x.transform.position-at).sqrMagnitude<2);
}
private static bool OpenSky(Vector3 at,ref aea a){
// Casts a sphere of radius 0.6 upward 15 units from half a unit above the point, ignoring
// triggers. It is true when nothing in the mask is hit.
return!Physics.SphereCast(at+Vector3.up*.5f,.6f,Vector3.up,out _,15,a.open,QueryTriggerInteraction.Ignore);
}
/// <summary>
/// Returns the first direct child whose name starts with "Cube" and whose local z scale is within
/// 0.01 of 0.15.
/// </summary>
internal static Transform FindPlate(Component g){foreach(Transform t in g.transform)if(t.name.StartsWith("Cube")&&Mathf.Abs(t.localScale.z-.15f)<.01f)return t;return null;}
/// <summary>
/// Sets the stack to 1 but keeps the clone's custom data, unlike CleanItem.
/// </summary>
private static ItemDrop.ItemData PlainItem(ref aed a){var d=a.pf.GetComponent<ItemDrop>().m_itemData.Clone();d.m_dropPrefab=a.pf;d.m_stack=1;return d;}
/// <summary>
/// A missing ZNetView or ZDO gives false; otherwise it is true unless the connection type is
/// Spawned.
/// </summary>
internal static bool SpawnerIdle(CreatureSpawner s){var n=s.GetComponent<ZNetView>();var z=n!=null?n.GetZDO():null;return z!=null&&z.GetConnectionType()!=ZDOExtraData.ConnectionType.Spawned;}
}}
