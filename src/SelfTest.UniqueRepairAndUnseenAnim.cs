/*
 * Two coroutine self-tests drive the live game and count failed expectations. The unique-repair
 * test finds a durable one-handed unique and makes a worn copy. It then checks repair at the rune
 * table, at an ordinary workbench and through the anvil window, asserting durability and dust
 * counts after each RepairOneItem or OnRepair call. Each scene is built, given time with W,
 * checked, and cleared before the next. The steps share the bag scope, the worn item and the
 * anvil's stock string, which later steps rewrite directly. The hidden-creature test spawns an
 * Unseen greydwarf, waits for it to hide, samples its bone rotations and animator culling, and
 * restores the tuning value and creatures in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;
using PassiveTree.RunicCraft;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator UniqueRepairStep(Player p)
        {
            ErrStart();
            // acBad is the failure count that Ac adds to; it is reset here so the closing line
            // reports only this run.
            acBad=0;
            yield return ToArena(p);
            Clear(p);
            yield return W(0.2f);
            var inv=InventoryGui.instance;
            BagScope scope=default;
            scope.bag=p.GetInventory();

            GameObject prefab=null;
            // Takes the first entry of UniqueGear.All whose prefab exists, uses durability and is
            // a one-handed weapon; if none qualifies, prefab stays null and the check below fails.
            foreach(var u in UniqueGear.All)
            {
                var r=ObjectDB.instance.GetItemPrefab(u.Id);
                var drop=r != null ? r.GetComponent<ItemDrop>() : null;
                if(drop!=null && drop.m_itemData.m_shared.m_useDurability
                    && drop.m_itemData.m_shared.m_itemType==ItemDrop.ItemData.ItemType.OneHandedWeapon)
                {
                    prefab=r;
                    break;
                }
            }
            Ac(prefab != null, "a durable unique exists: "+prefab?.name);

            var cost=PassiveTree.Loot.UniqueRepair.Cost;
            // Later dust arithmetic rests on this cost: with 5, a bag holding 20 ends at 15 after
            // one table repair.
            Ac(cost==5, "default cost 5: "+cost);
            var dust=ObjectDB.instance.GetItemPrefab("PT_AzuriteDust");
            var worn=Mk(prefab, 0.4f, ref scope);
            // full is the target every later "restored" check compares against.
            var full=worn.GetMaxDurability();
            Ac(PassiveTree.Loot.UniqueRepair.Worn(worn), "the unique is worn");
            var said=ItemTooltip.UseHintOf(worn) ?? "";
            // The hint must contain the cost as digits, for example "5".
            Ac(said.Contains(cost.ToString()), "tooltip says where and how much: "+said);

            var here=p.transform.forward;
            // The table stands 1.4 m ahead facing the player and the anvil 3 m behind, so the
            // anvil is near while only the table is opened; later it supplies dust from its stock.
            var table=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneCarverTable"),
                p.transform.position+here*1.4f, Quaternion.LookRotation(-here));
            var anvil=UnityEngine.Object.Instantiate(PassiveTree.RunicCraft.Anvil.Prefab,
                p.transform.position-here*3f, Quaternion.LookRotation(here));
            yield return W(1f);
            var tableCs=table.GetComponent<CraftingStation>();
            var store=anvil.GetComponent<Container>();
            var stored=store.GetComponent<PassiveTree.RunicCraft.Anvil.Store>();
            // Lifting the roof and fire requirements lets Interact open the station in the open
            // arena.
            tableCs.m_craftRequireRoof=false;
            tableCs.m_craftRequireFire=false;
            tableCs.Interact(p, false, false);
            yield return W(0.5f);
            Ac(PassiveTree.RunicCraft.Anvil.AtTable(p), "at the table");
            scope.bag.AddItem(dust, 20);
            var bagged=PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust");
            Ac(inv.CanRepair(worn) && inv.HaveRepairableItems(), "table: can repair with dust in the bag");
            inv.RepairOneItem();
            Ac(Mathf.Approximately(worn.m_durability, full),
                "table: restored to full: "+worn.m_durability+"/"+full);
            // The bag is counted before and after, so dust already held does not matter; only a
            // drop of exactly cost passes.
            Ac(PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust")==bagged-cost, "table: spent "+cost+" dust from the bag: "+bagged+" -> "+PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust"));
            var unchanged=PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust");
            // A second press with the item already full must leave the bag count unchanged.
            inv.RepairOneItem();
            Ac(PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust")==unchanged, "table: a full item spends nothing");
            // Removing 9999 by shared name empties the bag of dust whatever the stack count.
            scope.bag.RemoveItem(ObjectDB.instance.GetItemPrefab("PT_AzuriteDust").GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 9999, -1, true);
            worn.m_durability=full*ArenaBumpsMax;
            // LastSaid is cleared so the refusal check below can only see a message written by
            // this attempt.
            PassiveTree.Loot.UniqueRepair.LastSaid=null;
            Ac(!inv.CanRepair(worn), "table: refused without dust");
            // Refusal still leaves HaveRepairableItems true, so the button can be pressed and the
            // press is expected to produce the cost message.
            Ac(inv.HaveRepairableItems(), "table: button stays pressable to say why");
            inv.RepairOneItem();
            Ac(Mathf.Approximately(worn.m_durability, full*ArenaBumpsMax), "table: no dust leaves the durability: "+worn.m_durability);
            Ac(PassiveTree.Loot.UniqueRepair.LastSaid != null && PassiveTree.Loot.UniqueRepair.LastSaid.Contains(cost.ToString()),
                "table: refusal says how much: "+PassiveTree.Loot.UniqueRepair.LastSaid);
            // The anvil's stock string is written directly to give it 30 dust; with an empty bag,
            // the next table repair must draw from the anvil, leaving 30 - 5 = 25.
            store.m_nview.GetZDO().Set("pt.anvil.stock.v1", "PT_AzuriteDust=30");
            inv.RepairOneItem();
            Ac(Mathf.Approximately(worn.m_durability, full) && stored.Count("PT_AzuriteDust")==30-cost,
                "table: paid from a near anvil: "+stored.Count("PT_AzuriteDust"));
            // The stock is emptied again so the checks that follow start with no anvil dust.
            store.m_nview.GetZDO().Set("pt.anvil.stock.v1", "");

            // a non-unique item is not repairable at the table
            var degree=Mk(ObjectDB.instance.GetItemPrefab("SwordIron"), 0.4f, ref scope);
            var kept=degree.m_durability;
            scope.bag.AddItem(dust, 20);
            var before=PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust");
            Ac(!inv.CanRepair(degree), "non-unique at the table: not repairable here, as before");
            inv.RepairOneItem();
            Ac(Mathf.Approximately(degree.m_durability, kept)
                && PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust")==before,
                "non-unique at the table: untouched, no dust spent");
            scope.bag.RemoveItem(degree);
            // The window is hidden and given time to close before the next station is opened.
            InventoryGui.instance.Hide();
            yield return W(ArenaBumpsMax);

            // an ordinary station next to it says where uniques are repaired - and does not repair one
            var workbench=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"),
                p.transform.position+here*1.4f+p.transform.right*3f, Quaternion.LookRotation(-here));
            var club=Mk(ObjectDB.instance.GetItemPrefab("Club"), 0.4f, ref scope);
            yield return W(0.8f);
            var station=workbench.GetComponent<CraftingStation>();
            station.m_craftRequireRoof=false;
            station.m_craftRequireFire=false;
            // A wider use distance keeps the workbench within reach; it sits about 3.3 m away, 1.4
            // m ahead and 3 m to the right.
            station.m_useDistance=8f;
            // The unique is worn again, because the anvil-paid repair restored it.
            worn.m_durability=full*ArenaBumpsMax;
            // HintAt is pushed far negative so only a hint given by this Interact can make it
            // positive.
            PassiveTree.Loot.UniqueRepair.HintAt=-999f;
            station.Interact(p, false, false);
            yield return W(0.5f);
            Ac(p.GetCurrentCraftingStation()==station, "at the workbench");
            Ac(PassiveTree.Loot.UniqueRepair.HintAt>0f,
                "ordinary station says where uniques are repaired: "+PassiveTree.Loot.UniqueRepair.LastSaid);
            Ac(!inv.CanRepair(worn), "workbench: a unique is refused");
            var atWorkbench=PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust");
            Ac(inv.CanRepair(club), "workbench: a club is repairable");
            inv.RepairOneItem();
            inv.RepairOneItem();
            Ac(Mathf.Approximately(club.m_durability, club.GetMaxDurability()), "workbench: non-unique repaired free");
            Ac(Mathf.Approximately(worn.m_durability, full*ArenaBumpsMax)
                && PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust")==atWorkbench,
                "workbench: the unique untouched, no dust spent");
            InventoryGui.instance.Hide();
            yield return W(ArenaBumpsMax);

            scope.bag.RemoveItem(club);
            ZNetScene.instance.Destroy(workbench);
            ZNetScene.instance.Destroy(table);
            // With the table and workbench gone, only the anvil is near; the player is set 1.3 m
            // in front of it, lifted slightly, facing it.
            p.transform.position=anvil.transform.position+anvil.transform.forward*1.3f+Vector3.up*0.1f;
            p.transform.rotation=Quaternion.LookRotation(-anvil.transform.forward);
            yield return W(0.5f);
            scope.bag.RemoveItem(dust.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 9999, -1, true);
            // The bag is now empty and the stock is 12, so a repair here must come from the stock:
            // 12 - 5 = 7 remain.
            store.m_nview.GetZDO().Set("pt.anvil.stock.v1", "PT_AzuriteDust=12");
            store.Interact(p, false, false);
            yield return W(1f);
            Ac(PassiveTree.RunicCraft.Anvil.Viewing(store), "anvil window open");
            yield return W(ArenaBumpsMax);
            // RepairVisible should follow whether a worn unique is present: shown now, hidden
            // after the repair.
            Ac(RunicAnvilWindow.RepairVisible, "anvil: Repair button shown for a worn unique");
            RunicAnvilWindow.OnRepair();
            yield return W(0.4f);
            Ac(Mathf.Approximately(worn.m_durability, full)
                && stored.Count("PT_AzuriteDust")==12-cost,
                "anvil: restored, paid from its stock: "+stored.Count("PT_AzuriteDust")+AgComma+worn.m_durability);
            Ac(!RunicAnvilWindow.RepairVisible, "anvil: no button when nothing is worn");

            // empty stock and nothing in the cell: refused the same way
            worn.m_durability=full*0.2f;
            // Committing an empty count map, with the existing raw value passed along, leaves the
            // anvil with no stocked dust.
            stored.Commit(new Dictionary<string, long>(), stored.Raw);
            yield return W(0.25f);
            PassiveTree.Loot.UniqueRepair.LastSaid=null;
            // The button stays visible while the unique is worn, even with no dust anywhere, so
            // pressing it yields the refusal message.
            Ac(RunicAnvilWindow.RepairVisible, "anvil: button still there without dust");
            RunicAnvilWindow.OnRepair();
            yield return W(0.4f);
            Ac(Mathf.Approximately(worn.m_durability, full*0.2f), "anvil: no dust leaves the durability");
            Ac(PassiveTree.Loot.UniqueRepair.LastSaid != null && PassiveTree.Loot.UniqueRepair.LastSaid.Contains(cost.ToString()),
                "anvil: refusal says how much: "+PassiveTree.Loot.UniqueRepair.LastSaid);

            // With 8 dust in the bag and the unique in the anvil cell, the repair targets the cell
            // item and pays from the bag: 8 - 5 = 3 left.
            scope.bag.AddItem(dust, 8);
            var atAnvil=PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust");
            var cell=store.GetInventory();
            // The worn unique moves from the bag into the anvil's own inventory, which Target is
            // expected to return.
            scope.bag.RemoveItem(worn);
            cell.AddItem(worn);
            var beside=PassiveTree.RunicCraft.Anvil.Target(store);
            Ac(beside != null && PassiveTree.Loot.UniqueGear.Is(beside), "anvil: unique in the cell");
            // beside is the cell item; wearing it to a quarter gives the anvil something to
            // repair.
            beside.m_durability=full*0.25f;
            yield return W(0.25f);
            RunicAnvilWindow.OnRepair();
            yield return W(0.4f);
            Ac(Mathf.Approximately(PassiveTree.RunicCraft.Anvil.Target(store).m_durability, full)
                && PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust")==atAnvil-cost,
                "anvil: the cell item restored, bag paid: "+PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust"));

            // and once more: the cell item is no longer worn, so nothing is spent
            RunicAnvilWindow.OnRepair();
            yield return W(ArenaBumpsMax);
            Ac(PassiveTree.RunicCraft.Anvil.InBag("PT_AzuriteDust")==atAnvil-cost, "anvil: a full item spends nothing");

            InventoryGui.instance.Hide();
            yield return W(ArenaBumpsMax);
            // Any item still in the cell goes back to the bag before the anvil is destroyed.
            if(PassiveTree.RunicCraft.Anvil.Target(store) != null)
                scope.bag.MoveItemToThis(cell, PassiveTree.RunicCraft.Anvil.Target(store));
            ZNetScene.instance.Destroy(anvil);
            Clear(p);
            yield return W(0.1f);
            // Summary: OK or the failure count, plus whatever ErrStop collected since ErrStart.
            Line($"  uniquerepair: {(acBad == 0 ? "OK" : acBad+" FAIL(s)")}; errors: {ErrStop()}");
        }

        private static IEnumerator UnseenAnimStep(Player p)
        {
            ErrStart();
            Tally tally=default;
            tally.bad=0;
            var mobs=new List<GameObject>();
            // The Unseen duration is read now so that finally can put it back however the step
            // ends.
            var lasts=ModifierTuning.UnseenLasts;
            var lastsWere=lasts.Value;
            // The finally block also runs when the step leaves through the yield break below, so
            // the setting and the spawned creatures are restored on that path too.
            try
            {
                Clear(p);
                Rows(Array.Empty<Mod>());
                p.SetGodMode(true);
                yield return ToArena(p);
                EnvMan.instance?.SetForceEnvironment("Clear");
                // Forward is flattened to the ground plane so the spawn point and the later side
                // offset stay level.
                var forward=p.transform.forward;
                forward.y=0f;
                forward.Normalize();
                // While the test runs the hide duration is set to 6; the original value returns in
                // finally.
                if(lasts.Entry != null) lasts.Entry.Value=6f;
                var prefab=ZNetScene.instance.GetPrefab("Greydwarf");
                var original=prefab.GetComponent<Character>();
                // The creature is spawned 14 m ahead, facing the player, with the Unseen modifier;
                // mobs is handed over so the finally block can destroy what is spawned.
                var mob=TgMob(mobs, "Greydwarf", p.transform.position+forward*14f, -forward, RarityMods.Mod.Unseen);
                if(mob==null)
                {
                    Check(false, "t2234: no creature", ref tally);
                    Line("  unseenanim: "+(tally.bad==0 ? "OK" : tally.bad+" problem(s)")+"; errors: "+ErrStop());
                    yield break;
                }
                // The spawned creature's speeds are reset to the prefab's values, so its movement
                // uses ordinary speeds.
                mob.m_speed=original.m_speed;
                mob.m_walkSpeed=original.m_walkSpeed;
                mob.m_runSpeed=original.m_runSpeed;
                var ai=mob.GetComponent<MonsterAI>();
                // The AI is enabled, given the player as target and alerted, so the creature moves
                // and animates while hidden.
                if(ai!=null)
                {
                    ai.enabled=true;
                    ai.m_targetCreature=p;
                    ai.Alert();
                }
                var animator=mob.GetComponentInChildren<Animator>();
                var ownAnimator=prefab.GetComponentInChildren<Animator>(true);
                Line("  the creature's own animator culling: "+(ownAnimator!=null ? ownAnimator.cullingMode.ToString() : AgNone));
                // Waits at most 6 s of game time for the creature to enter the cloaked set; the
                // check after reports whether it did.
                var since=Time.time;
                while(!RarityMods3.Cloaked.Contains(mob) && Time.time-since<6f)
                    yield return null;
                Check(RarityMods3.Cloaked.Contains(mob), "t2234: the Unseen creature hid its body", ref tally);

                // The body mesh is the skinned renderer with the most bones, skipping renderers
                // whose object name starts with PT_.
                var body=mob.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(r => !r.gameObject.name.StartsWith("PT_"))
                    .OrderByDescending(r => r.bones.Length)
                    .FirstOrDefault();
                var bones=body!=null ? body.bones.Where(b => b!=null).ToArray() : new Transform[0];
                var turned=0f;
                var from=mob.transform.position;
                // rest holds each bone's starting local rotation. turned becomes the largest angle
                // any bone reaches from it over 20 frames, so a single bone swinging 12° gives 12
                // and passes the over-3° check.
                var rest=bones.Select(b => b.localRotation).ToArray();
                for(int frame=0; frame<20; frame++)
                {
                    yield return null;
                    for(int j=0; j<bones.Length; j++)
                        turned=Mathf.Max(turned, Quaternion.Angle(rest[j], bones[j].localRotation));
                }
                // walked is only printed; the pass rule rests on the bone turn alone.
                var walked=Vector3.Distance(from, mob.transform.position);
                Check(animator!=null && animator.cullingMode==AnimatorCullingMode.AlwaysAnimate,
                    "t2234: while hidden its animator runs always: "+(animator!=null ? animator.cullingMode.ToString() : AgNone), ref tally);
                Check(turned>3f,
                    string.Format("t2234: its bones move while hidden - the largest bone turn over 20 frames {0:0.0} deg ({1} bones), walked {2:0.0} m (expected more than 3)", turned, bones.Length, walked), ref tally);
                // A camera shot from 2.5 m to the player's side records the hidden creature.
                yield return MkCamAt(p.GetEyePoint()+Vector3.Cross(Vector3.up, forward)*2.5f, mob.GetCenterPoint(), "unseenanim-hidden", 0.1f);

                // Waits up to 9 s for the creature to leave the cloaked set, then 0.6 s more
                // before checking that the animator's culling matches the prefab's own again.
                since=Time.time;
                while(RarityMods3.Cloaked.Contains(mob) && Time.time-since<9f)
                    yield return null;
                yield return W(0.6f);
                Check(!RarityMods3.Cloaked.Contains(mob) && animator!=null && ownAnimator!=null && animator.cullingMode==ownAnimator.cullingMode,
                    "t2234: shown again, its own culling back: "+(animator!=null ? animator.cullingMode.ToString() : AgNone), ref tally);
            }
            finally
            {
                // Restores the hide duration, then destroys only those spawned creatures that
                // still exist and have a valid network view.
                if(lasts.Entry != null) lasts.Entry.Value=lastsWere;
                foreach(var m in mobs)
                {
                    if(m!=null)
                    {
                        var nview=m.GetComponent<ZNetView>();
                        if(nview!=null && nview.IsValid()) ZNetScene.instance.Destroy(m);
                    }
                }
                Rows(Array.Empty<Mod>());
                Clear(p);
            }
            // Summary: OK or the problem count, plus whatever ErrStop collected since ErrStart.
            Line("  unseenanim: "+(tally.bad==0 ? "OK" : tally.bad+" problem(s)")+"; errors: "+ErrStop());
        }

        // The bag the repair checks fill.
        private struct BagScope { public Inventory bag; }

        // One of the prefab into the bag, worn down to the given share of its durability.
        private static ItemDrop.ItemData Mk(GameObject prefab, float share, ref BagScope scope)
        {
            var it = scope.bag.AddItem(prefab.name, 1, 1, 0, 0L, "", false, false);
            if (it != null) it.m_durability = it.GetMaxDurability() * share;
            return it;
        }
    }
}
