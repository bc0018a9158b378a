/*
 * Two coroutine self-tests drive real game objects and report each expectation through Check, then
 * print a summary line built from the shared bad counter and ErrStop. TimberShieldTest runs its
 * stages in order. It grants, breaks and expires a ward and compares its status-effect badge with
 * the ward's own timer, and logs scene Characters that are not network prefabs. It fells three
 * tree prefabs under two Timber Luck values, and it brands a Bone Call staff and upgrades it
 * through InventoryGui with private methods reached by reflection. BlightDropsTest rolls Lox and
 * Goblin drop lists, plain and starred, with LootFilter.NoDrop forced off and restored in a
 * finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;
public static partial class SelfTest
{
    // t1708-selftest: mount and expire a real shield and check its duration
    // badge, fell real trees under each Timber Luck preset, then upgrade an
    // ascended Bone Call through the real crafting UI, logging only problems
    // and one final pass line.
    static IEnumerator TimberShieldTest(Player p)
    {
        // Resetting bad here makes the summary at the end count only this run's failures; the
        // empty Rows call starts with no modifiers active.
        ErrStart();bad=0;Clear(p);Rows(new Mod[0]);SE_Shield sh=StarterStaves.VanillaShield(null);
        // Unity's bool conversion is false for a null or destroyed template, which routes to the
        // failed-template check.
        if(sh)
        {
            // The second Grant below differs only in its last argument, 5 here against .5 there,
            // and that one is expected to be gone after W(1).
            AppliedWard.Grant(p,sh,100,5);yield return W(1);
            // The badge is looked up by the stable hash of its status-effect name, which must
            // match the name the ward registers.
            AppliedWard w=AppliedWard.Of(p);StatusEffect es=p.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("PassiveTree_AppliedWard"));
            // The badge's remaining time, m_ttl minus m_time, must match SecondsLeft within half a
            // second. The message is built even when es is null, so it uses null-conditional
            // access.
            Check(es && es.m_icon && Mathf.Abs(es.m_ttl-es.m_time-w.SecondsLeft)<.5f,string.Format("t1708 shield duration badge: {0:0.0}s, actual {1:0.0}s, icon {2}",es?.m_ttl-es?.m_time,w.SecondsLeft,es?.m_icon!=null));
            yield return Shot("t1708-shield",.3f);
            // A 1000-blunt hit is passed straight to Absorb and is expected to drain Left to zero
            // and drop the badge.
            HitData brk=new HitData();brk.m_damage.m_blunt=1000;w.Absorb(brk,p);yield return W(.4f);
            Check(w.Left==0 && p.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("PassiveTree_AppliedWard"))==null,"t1708 breaking shield removes duration badge");
            // The check below still reads the w fetched earlier, so it relies on Of returning that
            // same instance for the new grant.
            AppliedWard.Grant(p,sh,100,.5f);yield return W(1);
            Check(w.Left==0 && p.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("PassiveTree_AppliedWard"))==null,"t1708 expiring shield removes duration badge");
        } else Check(false,"t1708 shield template exists");
        // FindObjectsOfTypeAll also returns inactive and asset objects. Players and registered
        // prefabs are skipped, and the rest are only logged, never checked.
        foreach(Character c in Resources.FindObjectsOfTypeAll<Character>())
        {
            if(!c || c.IsPlayer() || ZNetScene.instance.m_prefabs.Contains(c.gameObject))continue;
            // The path walks up to five parents, so an actor "Boss" under "Room/Spawn" is logged
            // as "Room/Spawn/Boss".
            string path=c.name;Transform tp=c.transform.parent;for(int i=0;tp && i<5;i++,tp=tp.parent)path=tp.name+"/"+path;
            Line("  embedded actor "+path+": "+c.m_name+", health "+c.m_health+", faction "+c.m_faction+", components "+string.Join(",",from x in c.GetComponents<Component>() where x select x.GetType().Name));
        }
        // Presets 0 and 1 are the Timber Luck values; Clean Felling stays at 1 for both.
        for(int preset=0;preset<2;preset++)
        {
            Rows(new[]{new Mod(Stat.CleanFelling,1,false),new Mod(Stat.TimberLuck,preset,false)});yield return W(.4f);
            string[] trees=new[]{"Beech1","Pinetree_01","YggaShoot1"};
            for(int ti=0;ti<trees.Length;ti++)
            {
                string tn=trees[ti];GameObject obj=ZNetScene.instance.GetPrefab(tn);
                if(!obj || !obj.GetComponent<TreeBase>()){Line("  tree unavailable: "+tn);continue;}
                // Each tree goes 8 m ahead and 5 m right per preset, so preset 1 trees stand
                // beside the preset 0 spot. The y coordinate snaps to the ground height when one
                // is found.
                Vector3 at=p.transform.position+p.transform.forward*8+p.transform.right*(preset*5);float g;if(ZoneSystem.instance.GetGroundHeight(at,out g))at.y=g;
                GameObject tree=UnityEngine.Object.Instantiate(obj,at,Quaternion.identity);
                yield return W(.5f);
                // Tool tier 100 and a million chop damage make the single hit fell any of the
                // listed trees.
                TreeBase tb=tree.GetComponent<TreeBase>();HitData hit=new HitData();hit.m_point=at;hit.m_dir=p.transform.forward;hit.m_toolTier=100;hit.m_damage.m_chop=1000000;hit.SetAttacker(p);tb.Damage(hit);
                yield return W(4);
                // Any Destructible within 12 m horizontally counts as a leftover stump, whatever
                // spawned it.
                Destructible[] stumps=(from d in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None) where d && Utils.DistanceXZ(d.transform.position,at)<12 select d).ToArray();
                // tree==null uses Unity's destroyed-object equality, so it is true once the felled
                // tree is gone.
                Check(tree==null && stumps.Length==0,"t1731 "+tn+", Timber Luck "+preset+": tree felled "+(tree==null)+", stumps left "+stumps.Length);
                // Leftovers and logs near the spot are removed because the next tree of the same
                // preset spawns at the same point and is scanned with the same radius.
                if(tree!=null)ZNetScene.instance.Destroy(tree);foreach(Destructible d in stumps)ZNetScene.instance.Destroy(d.gameObject);
                foreach(TreeLog log in UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))if(log!=null && Utils.DistanceXZ(log.transform.position,at)<12)ZNetScene.instance.Destroy(log.gameObject);
            }
        }
        Clear(p);Rows(new Mod[0]);
        ItemDrop.ItemData bone=Give(p,"PT_StaffBoneCall");yield return W(.2f);

        // Apply reports success and a reason; the reason is added to the check message below.
        bool brand=PassiveTree.Loot.RuneActions.Apply("PT_BrandEikthyr",bone,out string reason,out _,null);
        Recipe ascended=ItemAscension.UpgradeRecipe(bone);
        Check(brand && ascended,"t1741 ascended Bone Call "+brand+", ref "+ItemAscension.Of(bone)?.Ref+", recipe "+ascended?.name+", reason "+reason);
        if(ascended)
        {
            Line("  t1741 station "+ascended.m_craftingStation?.name+"/"+ascended.m_craftingStation?.m_name+
                ", level q2 "+ascended.GetRequiredStationLevel(2)+", max quality "+bone.m_shared.m_maxQuality+
                ", enabled "+ascended.m_enabled);
            foreach(Piece.Requirement req in ascended.m_resources)
                Line("  t1741 q2 requires "+req.m_resItem?.name+" x"+req.GetAmount(2));

            // Every spawned station piece is collected here so the finally block can destroy it.
            List<GameObject> temporary=new List<GameObject>();
            InventoryGui gui=InventoryGui.instance;
            try
            {
                foreach(string prefabName in new[]{"piece_workbench","piece_workbench_ext1","piece_workbench_ext2"})
                {
                    GameObject prefab=ZNetScene.instance.GetPrefab(prefabName);
                    if(!prefab)continue;
                    // Spacing depends on how many pieces were already placed, e.g. 1.5, 2.0 and
                    // 2.5 m ahead, so a missing prefab leaves no gap.
                    Vector3 at=p.transform.position+p.transform.forward*(1.5f+temporary.Count*.5f);
                    at.y=TgGround(at);
                    temporary.Add(UnityEngine.Object.Instantiate(prefab,at,Quaternion.identity));
                }
                yield return W(1);
                // temporary[0] is the first of the three prefabs that was found.
                CraftingStation bench=temporary.Count>0?temporary[0].GetComponent<CraftingStation>():null;
                if(bench)
                {// The automated scene cannot put a real roofed structure inside
                 // a dungeon. Preserve the owner's station definition and only
                 // remove both environmental predicates for this disposable test.
                    bench.m_craftRequireRoof=false;bench.m_craftRequireFire=false;
                }
                foreach(Piece.Requirement req in ascended.m_resources)
                {
                    // Requirements with no item or no quality-2 amount are skipped.
                    if(!req.m_resItem || req.GetAmount(2)<=0)continue;
                    int remaining=req.GetAmount(2);
                    while(remaining>0)
                    {
                        ItemDrop.ItemData held=GiveRaw(p,req.m_resItem.name);
                        if(held==null)break;
                        // The amount is split by max stack size; 25 needed with a max of 20 gives
                        // stacks of 20 and 5. A null from GiveRaw ends the loop early.
                        held.m_stack=Mathf.Min(remaining,held.m_shared.m_maxStackSize);
                        remaining-=held.m_stack;
                    }
                }
                // The recipe is added through the private AddKnownRecipe.
                AccessTools.Method(typeof(Player),"AddKnownRecipe").Invoke(p,new object[]{ascended});
                p.SetCraftingStation(bench);
                gui.Show(null,3);yield return W(.8f);
                p.SetCraftingStation(bench);
                gui.OnTabUpgradePressed();yield return W(.8f);
                // The index found here is the one later passed to the private SetRecipe.
                int index=gui.m_availableRecipes.FindIndex(r=>r.Recipe==ascended);
                Check(index>=0,"t1741 actual upgrade tab contains ascended Bone Call: "+index+", station level "+bench?.GetLevel(true)+", needs "+ascended.GetRequiredStationLevel(2));
                if(index>=0)
                {
                    AccessTools.Method(typeof(InventoryGui),"SetRecipe").Invoke(gui,new object[]{index,false});
                    yield return Shot("t1741-upgrade",.3f);
                    Check(p.HaveRequirements(ascended,false,2),"t1741 actual quality-2 requirements satisfied");
                    // Setting m_craftUpgradeItem to bone makes DoCrafting upgrade that item
                    // instead of crafting a new one.
                    gui.m_craftRecipe=ascended;gui.m_craftUpgradeItem=bone;gui.m_craftVariant=0;gui.m_multiCrafting=false;
                    AccessTools.Method(typeof(InventoryGui),"DoCrafting").Invoke(gui,new object[]{p});yield return W(.5f);
                    // The first inventory item whose drop prefab is the Bone Call must now be
                    // quality 2 and still ascended.
                    ItemDrop.ItemData upgraded=p.GetInventory().GetAllItems().FirstOrDefault(it=>it.m_dropPrefab?.name=="PT_StaffBoneCall");
                    Check(upgraded!=null && upgraded.m_quality==2 && ItemAscension.Has(upgraded),"t1741 actual crafting upgrades Bone Call and preserves ascension");
                }
            }
            finally
            {
                // These steps run even when a step above throws, so the GUI, the station link and
                // the spawned pieces are always cleaned up.
                gui.Hide();
                p.SetCraftingStation(null);
                foreach(GameObject o in temporary)if(o)ZNetScene.instance.Destroy(o);
            }
        }
        Clear(p);Rows(new Mod[0]);
        Line("  admincraft1024: "+(bad==0?"OK":bad+" problem(s)"));Line("  errors: "+ErrStop());
    }

    // t1740-selftest: move the player to the arena, run Lox and Goblin through
    // native drop rolls, plain and starred/modded, and check that the mist
    // no-vanilla-drop rule does not block them outside mist.
    static IEnumerator BlightDropsTest(Player p)
    {
        ErrStart();bad=0;Clear(p);Rows(new Mod[0]); // t1731-selftest-clear
        yield return ToArena(p);
        // The previous value is kept and written back in the finally block.
        bool oldNoDrop=LootFilter.NoDrop;LootFilter.NoDrop=false; // the automated implicit test must not pass through manual-drop suppression
        try
        {
            foreach(string name in new[]{"Lox","Goblin"})
            {
                Character mob=RaMob(name,p.transform.position+Vector3.right*10,100000);
                yield return W(.2f);
                // The AI is disabled so the mob holds still while its drops are rolled.
                BaseAI ai=mob.GetComponent<BaseAI>();if(ai)ai.enabled=false;
                // The text from List(ref rt) is a snapshot of the drop table, compared after the
                // rolls to show that rolling leaves it unchanged.
                CharacterDrop cd=mob.GetComponent<CharacterDrop>();DropsCase rt=new DropsCase{cd=cd};string table=List(ref rt);int empty=0,count=0;
                mob.SetLevel(1);RarityMods.Set(mob,RarityMods.Mod.None);
                // empty counts rolls that produced nothing, and count adds up the amounts (Value)
                // of each drop.
                for(int i=0;i<20;i++){var drops=cd.GenerateDropList();if(drops.Count==0)empty++;count+=drops.Sum(d=>d.Value);} // t1724-selftest-rolls
                Check(empty==0 && table==List(ref rt),"t1740 "+name+" twenty native drop rolls: empty="+empty+", count="+count+", table unchanged");
                // Level 3 with two rarity modifiers tests the starred path; only empty is reset
                // for it.
                mob.SetLevel(3);RarityMods.Set(mob,RarityMods.Mod.Swift|RarityMods.Mod.Furious);empty=0;
                for(int i=0;i<20;i++){if(cd.GenerateDropList().Count==0)empty++;}
                Check(empty==0 && table==List(ref rt),"t1740 starred/modded "+name+" twenty rolls stay nonempty and preserve native table");
                // The private nested NoVanillaDrop.Prefix is called directly. Under Harmony, true
                // lets the original drop method run.
                bool prefix=(bool)AccessTools.Method(typeof(BlightMist).GetNestedType("NoVanillaDrop",BindingFlags.NonPublic),"Prefix").Invoke(null,new object[]{cd});
                Check(!CorruptZones.Inside(mob.transform.position) && prefix,"t1740 mist rule does not block ordinary "+name+" outside mist");
                // Each mob is destroyed before the next one spawns at the same offset.
                ZNetScene.instance.Destroy(mob.gameObject);
            }
        }
        finally
        {
            LootFilter.NoDrop=oldNoDrop;
        }
        // The summary reports OK or the number of failed checks, followed by the error text from
        // ErrStop.
        Line("  admindrops1024: "+(bad==0?"OK":bad+" problem(s)"));Line("  errors: "+ErrStop());
    }
}
