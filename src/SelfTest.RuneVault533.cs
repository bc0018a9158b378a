/*
 * Runs a scripted, frame-stepped test against a live rune vault and logs every failed check. It
 * sweeps vaults left from earlier runs and spawns a new one beside the player. It then drives it
 * through RuneChest calls, vanilla window buttons and click handlers, and backpack change
 * callbacks that throw, re-enter or hand the network object to another owner. Later steps depend
 * on the ledger state earlier ones leave, such as a balance of max, huge or 123456. The window
 * layout snapshot and the spawned object are restored in the finally block. The run ends by
 * destroying the vault and checking that it converts in place into a recovery cache, and it leaves
 * one persistent cache behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using BigInteger = System.Numerics.BigInteger;
using Object = UnityEngine.Object;

namespace PassiveTree;

// Running-game checks for the rune vault: ledger transfers, rollback, ownership, working-slot crafting and destruction recovery.
public static partial class SelfTest
{
    /// <summary>
    /// Must be started as a Unity coroutine: each yield lets frames pass so the window, containers
    /// and network objects can update before the next check reads them.
    /// </summary>
    private static IEnumerator RuneVault533Step(Player p)
    {
        // Paired with ErrStop at the end, whose result is printed as the last summary line.
        ErrStart();
        // The same two reset calls run again in the finally block, so they bracket the whole test.
        int bad=0;Clear(p);Rows(Array.Empty<Mod>());
        // Never stops the run: a failed condition only increments bad and prints its label, so
        // every later check still executes.
        void Check(bool condition,string name)
        {
            if(!condition){bad++;Line("FAIL "+name);}
        }
        yield return ToArena(p);
        // Takes every container that RuneChest.Is accepts, so objects left by earlier runs,
        // including the persistent one built at the end, are swept before new checks read counts.
        var stale=UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(RuneChest.Is).ToArray();
        foreach(var fixture in stale)
        {
            // Ownership is claimed first so that the inventory wipe and the empty ledger write are
            // applied locally before the object is destroyed. This is the same teardown used for
            // the spawned vault and the recovery cache below.
            fixture.m_nview.ClaimOwnership();fixture.GetInventory().RemoveAll();fixture.m_nview.GetZDO().Set("pt.runevault.v1",string.Empty);
            ZNetScene.instance.Destroy(fixture.gameObject);
        }
        Line("  stale synthetic vault fixtures removed: "+stale.Length);
        yield return W(0.2f);
        // Records the container panel size and grid visibility so the finally block can confirm
        // the vault window hands back the layout ordinary containers use.
        var window=InventoryGui.instance;var normalSize=window.m_container.sizeDelta;var gridWasActive=window.m_containerGrid.gameObject.activeSelf;
        // Declared outside the try so the finally block can tear the vault down even when a step
        // throws.
        GameObject temp=null;
        try
        {
            temp=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"),p.transform.position+Vector3.right*2f,Quaternion.identity);
            // The half-second wait lets the custom window build before the visibility checks run.
            Container c=temp.GetComponent<Container>();window.Show(c,1);yield return W(0.5f);
            // The Container inventory is only a 1x1 working slot; currency balances are read
            // through RuneChest.Count, not from this inventory.
            Check(RuneChest.Open(c)&&c.GetInventory().GetWidth()==1&&c.GetInventory().GetHeight()==1,"native open lock, one working slot and custom window available");
            Check(PassiveTree.UI.RuneChestWindow.Visible,"vanilla currency panel visible");
            // The Runes page must list exactly 21 kinds, with no Sigil category and no id starting
            // with the essence prefix.
            Check(RuneChest.Slots(RuneChest.Page.Runes).Count()==21&&RuneChest.Slots(RuneChest.Page.Runes).All(k=>k.Cat!=Runes.RuneCat.Sigil&&!k.Id.StartsWith("PT_EssenceOf")),
                "21 runes/great runes/socket punches on the Runes page; essences and sigils on their own page");

            // The stack is raised to the item's maximum so one full stack moves; max is reused
            // below as the expected size of a single withdrawal.
            ItemDrop.ItemData rune=GiveRaw(p,"PT_RuneOfSpark");int max=rune.m_shared.m_maxStackSize;rune.m_stack=max;
            Check(RuneChest.Deposit(c,p.GetInventory(),rune,max,false)&&RuneChest.Count(c,"PT_RuneOfSpark")==max&&!p.GetInventory().ContainsItem(rune),"whole stack deposited exactly once");
            // The same item reference is no longer in the backpack, so a second deposit must fail
            // and leave the ledger at max instead of counting it twice.
            Check(!RuneChest.Deposit(c,p.GetInventory(),rune,max,false)&&RuneChest.Count(c,"PT_RuneOfSpark")==max,"stale duplicate deposit rejected");
            // Withdraw returns the number moved; with a balance of exactly max, one full stack
            // comes back and the ledger drops to 0.
            Check(RuneChest.Withdraw(c,"PT_RuneOfSpark",p.GetInventory())==max&&RuneChest.Count(c,"PT_RuneOfSpark")==0&&p.GetInventory().GetAllItems().Any(x=>x.m_dropPrefab.name=="PT_RuneOfSpark"),
                "LMB withdraws a normal full stack");
            // Depositing 3 from the returned stack leaves a balance of 3, less than a stack, so
            // the withdrawal must return exactly 3.
            rune=p.GetInventory().GetAllItems().First(x=>x.m_dropPrefab.name=="PT_RuneOfSpark");RuneChest.Deposit(c,p.GetInventory(),rune,3,false);
            Check(RuneChest.Withdraw(c,"PT_RuneOfSpark",p.GetInventory())==3&&RuneChest.Count(c,"PT_RuneOfSpark")==0,"short balance withdraws only available amount");
            // The whole merged stack goes back in, leaving the ledger at max, so that vanilla Take
            // all can empty it again.
            rune=p.GetInventory().GetAllItems().First(x=>x.m_dropPrefab.name=="PT_RuneOfSpark");RuneChest.Deposit(c,p.GetInventory(),rune,rune.m_stack,false);
            window.OnTakeAll();Check(RuneChest.Count(c,"PT_RuneOfSpark")==0,"vanilla Take all withdraws stored runes");

            ItemDrop.ItemData sigil=GiveRaw(p,"PT_SigilFirstStorm"),essence=GiveRaw(p,"PT_EssenceOfLightning");
            // After Take all the full rune stack is back in the backpack, so Place stacks should
            // bring the ledger to max runes plus one sigil and one essence.
            window.OnStackAll();
            Check(RuneChest.Count(c,"PT_RuneOfSpark")==max&&RuneChest.Count(c,"PT_SigilFirstStorm")==1&&RuneChest.Count(c,"PT_EssenceOfLightning")==1
                &&!p.GetInventory().ContainsItem(sigil)&&!p.GetInventory().ContainsItem(essence),
                "vanilla Place stacks stores runes, sigils and essences (owner 08.12.2026)");
            // Withdraws the sigil and essence and deletes the copies, so only rune balances remain
            // for the atomicity checks.
            foreach(string id in new[]{"PT_SigilFirstStorm","PT_EssenceOfLightning"})
            {
                RuneChest.Withdraw(c,id,p.GetInventory());foreach(var left in p.GetInventory().GetAllItems().Where(x=>x.m_dropPrefab?.name==id).ToArray())p.GetInventory().RemoveItem(left);
            }

            // Atomicity: callback failures and ownership loss restore the source.
            var backpack=p.GetInventory();var oldCallback=backpack.m_onChanged;var throwAfterRemove=GiveRaw(p,"PT_RuneOfSpark");
            // The thrown flag makes the injected callback throw only once, so the inventory
            // changes made while restoring the stack do not throw again.
            throwAfterRemove.m_stack=7;BigInteger ledgerBeforeThrow=RuneChest.Count(c,"PT_RuneOfSpark");bool thrown=false;
            try
            {
                // Delegate.Combine keeps the existing handlers and appends one that throws on the
                // first change, right after Deposit removes the item. Deposit must then report
                // failure, put back the same reference with 7 items and leave the ledger
                // untouched.
                backpack.m_onChanged=(Action)Delegate.Combine(oldCallback,(Action)(()=>{if(thrown)return;thrown=true;throw new InvalidOperationException("synthetic post-removal callback");}));
                Check(!RuneChest.Deposit(c,backpack,throwAfterRemove,7,false)&&backpack.ContainsItem(throwAfterRemove)&&throwAfterRemove.m_stack==7
                    &&RuneChest.Count(c,"PT_RuneOfSpark")==ledgerBeforeThrow,
                    "throw after removal restores the original stack reference and ledger");
            }
            finally{backpack.m_onChanged=oldCallback;}
            // Re-armed so the next callback also throws exactly once.
            thrown=false;
            try
            {
                // Withdraw merges runes into the 7-stack, and the first change then throws. It
                // must return 0, shrink the stack back to 7 and keep the ledger at its earlier
                // value.
                backpack.m_onChanged=(Action)Delegate.Combine(oldCallback,(Action)(()=>{if(thrown)return;thrown=true;throw new InvalidOperationException("synthetic post-addition callback");}));
                Check(RuneChest.Withdraw(c,"PT_RuneOfSpark",backpack)==0&&throwAfterRemove.m_stack==7&&RuneChest.Count(c,"PT_RuneOfSpark")==ledgerBeforeThrow,
                    "throw after addition restores partially merged stacks and ledger");
            }
            finally{backpack.m_onChanged=oldCallback;}
            // Stays -1 if the callback never runs; 0 means the nested deposit was rejected while
            // the outer deposit of 7 still succeeded.
            int nested=-1;
            try
            {
                backpack.m_onChanged=(Action)Delegate.Combine(oldCallback,(Action)(()=>nested=RuneChest.Deposit(c,backpack,throwAfterRemove,7,false)?1:0));
                Check(RuneChest.Deposit(c,backpack,throwAfterRemove,7,false)&&nested==0&&RuneChest.Count(c,"PT_RuneOfSpark")==ledgerBeforeThrow+7,
                    "inventory callback cannot re-enter a transfer");
            }
            finally{backpack.m_onChanged=oldCallback;}

            // Currency with a different native variant must not merge into the stored template.
            ItemDrop.ItemData differentVariant=GiveRaw(p,"PT_RuneOfSpark");differentVariant.m_variant=19;
            // Stores the raw ledger string so the following checks can compare it exactly, not
            // just by a parsed count.
            string ledgerBeforeCollision=c.m_nview.GetZDO().GetString("pt.runevault.v1");
            Check(!RuneChest.Deposit(c,backpack,differentVariant,1,false)&&backpack.ContainsItem(differentVariant)
                &&c.m_nview.GetZDO().GetString("pt.runevault.v1")==ledgerBeforeCollision,
                "currency with distinct native metadata is not merged or erased");
            // Removes the variant-19 rune so it plays no part in later checks.
            backpack.RemoveItem(differentVariant);
            // The injected callback moves ZDO ownership to a different id (original plus 12345)
            // during removal, which simulates losing the vault mid-transfer; the finally block
            // sets it back.
            ItemDrop.ItemData racedRune=GiveRaw(p,"PT_RuneOfSpark");long originalOwner=c.m_nview.GetZDO().GetOwner();
            try
            {
                backpack.m_onChanged=(Action)Delegate.Combine(oldCallback,(Action)(()=>c.m_nview.GetZDO().SetOwner(originalOwner+12345L)));
                Check(!RuneChest.Deposit(c,backpack,racedRune,1,false)&&backpack.ContainsItem(racedRune)
                    &&c.m_nview.GetZDO().GetString("pt.runevault.v1")==ledgerBeforeCollision,
                    "ownership lost inside removal callback cancels and restores deposit");
            }
            finally{backpack.m_onChanged=oldCallback;c.m_nview.GetZDO().SetOwner(originalOwner);}
            // With a foreign owner, a Ctrl-click (Modifier.Move) on the backpack item must leave
            // it in the backpack and the working slot empty.
            c.m_nview.GetZDO().SetOwner(originalOwner+12345L);
            window.OnSelectedItem(window.m_playerGrid,racedRune,racedRune.m_gridPos,InventoryGrid.Modifier.Move);
            Check(backpack.ContainsItem(racedRune)&&c.GetInventory().NrOfItems()==0,"non-owner Ctrl-click cannot fall through to the vanilla transfer");
            c.m_nview.GetZDO().SetOwner(originalOwner);backpack.RemoveItem(racedRune);

            // Writes a ledger that cannot be parsed: deposit and withdrawal must both fail, hammer
            // removal must be refused and the string must survive unchanged.
            c.m_nview.GetZDO().Set("pt.runevault.v1","invalid ledger, retained verbatim");
            ItemDrop.ItemData invalidLedgerRune=GiveRaw(p,"PT_RuneOfSpark");
            Check(!RuneChest.Deposit(c,backpack,invalidLedgerRune,1,false)&&RuneChest.Withdraw(c,"PT_RuneOfSpark",backpack)==0&&backpack.ContainsItem(invalidLedgerRune)
                &&!c.CanBeRemoved()&&c.m_nview.GetZDO().GetString("pt.runevault.v1")=="invalid ledger, retained verbatim",
                "unreadable ledger fails closed without clearing items or stored bytes");
            // Puts back the ledger saved before the variant test.
            c.m_nview.GetZDO().Set("pt.runevault.v1",ledgerBeforeCollision);backpack.RemoveItem(invalidLedgerRune);
            // Rebuild the store component and reload the balance from the ZDO.
            var cache=c.GetComponent<RuneChest.Store>();BigInteger huge=BigInteger.Parse("123456789012345678901234567890");
            // The 30-digit count exceeds the long range. DestroyImmediate removes the component at
            // once instead of at frame end, so the freshly added Store has to load the balance and
            // the item template from the ZDO.
            cache.Read()["PT_RuneOfSpark"].Count=huge;cache.Save();UnityEngine.Object.DestroyImmediate(cache);
            cache=c.gameObject.AddComponent<RuneChest.Store>();
            Check(RuneChest.Count(c,"PT_RuneOfSpark")==huge&&RuneChest.Sample(c,"PT_RuneOfSpark")?.m_dropPrefab?.name=="PT_RuneOfSpark",
                "arbitrarily large balance and item template reload exactly from ZDO");

            // Destination capacity is known before destructive extraction; source balance remains intact when unavailable.
            Clear(p);ItemDrop.ItemData blockOne=ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.Clone();
            // m_dropPrefab is set because every later lookup matches items by m_dropPrefab.name.
            blockOne.m_dropPrefab=ObjectDB.instance.GetItemPrefab("Stone");blockOne.m_stack=blockOne.m_shared.m_maxStackSize;
            // Fills the backpack with full stone stacks until CanAddItem fails; the guard stops
            // the loop after 200 adds at most.
            for(int guard=0;guard<200 && p.GetInventory().CanAddItem(blockOne);guard++)p.GetInventory().AddItem(blockOne.Clone());
            Check(RuneChest.Withdraw(c,"PT_RuneOfSpark",p.GetInventory())==0&&RuneChest.Count(c,"PT_RuneOfSpark")==huge,
                "full player inventory refuses withdrawal without losing currency");
            // Frees one slot and fills it with a rune stack two short of max, so the only room
            // left is two runes in that partial stack.
            ItemDrop.ItemData oneStone=p.GetInventory().GetAllItems().First(x=>x.m_dropPrefab.name=="Stone");p.GetInventory().RemoveItem(oneStone);
            ItemDrop.ItemData partialRune=GiveRaw(p,"PT_RuneOfSpark");partialRune.m_stack=max-2;
            // Withdraw must top up the partial stack to max and take exactly 2 from the huge
            // balance.
            Check(RuneChest.Withdraw(c,"PT_RuneOfSpark",p.GetInventory())==2&&partialRune.m_stack==max&&RuneChest.Count(c,"PT_RuneOfSpark")==huge-2,
                "full inventory receives only the two runes fitting its partial stack");
            // Resets the balance to huge so the crafting checks can compare against that value.
            Clear(p);cache.Read()["PT_RuneOfSpark"].Count=huge;cache.Save();

            // Working-slot crafting: arm a vault rune, transform the axe, close,
            // then reopen and compare item data and exact rune balance.
            ItemDrop.ItemData item=GiveRaw(p,"AxeFlint");Rarity.Set(item,ItemRarity.Common);item.m_customData.Remove("pt.gear");
            // Diagnostic only: prints the working inventory's size, item count and positions
            // before the drag.
            Line("  working inventory before placement: "+c.GetInventory().GetWidth()+"x"+c.GetInventory().GetHeight()+" count="
                +c.GetInventory().NrOfItems()+" contents="+string.Join(",",c.GetInventory().GetAllItems().Select(x=>x.m_dropPrefab.name+"@"+x.m_gridPos)));
            window.SetupDragItem(item,p.GetInventory(),1);
            // The cell with a null Id holds no currency kind; clicking it with the axe dragged
            // should place the axe in the working slot.
            RuneChestWindow.Click(UnityEngine.Object.FindObjectsByType<RuneChestWindow.Cell>(FindObjectsSortMode.None).First(x=>x.Id==null),PointerEventData.InputButton.Left);
            yield return W(ArenaBumpsMax);
            // Jumping to the summary still runs the finally block before the summary lines are
            // printed.
            item=c.GetInventory().GetItemAt(0,0);Check(item!=null,"native drag places item into the working slot");if(item==null)goto summary;
            var inventory=c.GetInventory();var oldCraftCallback=inventory.m_onChanged;bool failedChestChanged=false;
            try
            {
                inventory.m_onChanged=(Action)Delegate.Combine(oldCraftCallback,(Action)(()=>failedChestChanged=true));
                // Calling Craft directly must fail here and leave the axe Common, without a
                // pt.gear entry, and the ledger at huge.
                Check(!RuneChest.Craft(c,inventory,"PT_RuneOfSpark",item,out _,out _)&&Rarity.Of(item)==ItemRarity.Common&&!item.m_customData.ContainsKey("pt.gear")
                    &&RuneChest.Count(c,"PT_RuneOfSpark")==huge,
                    "failed craft restores original item and does not spend its rune");
            }
            finally{inventory.m_onChanged=oldCraftCallback;}
            // Arms the rune straight from the ledger; the Select click below on the axe in the
            // working slot applies it.
            Check(Identify.ArmFromChest(c,"PT_RuneOfSpark"),"RMB arms rune directly from vault");
            window.OnSelectedItem(window.m_containerGrid,item,item.m_gridPos,InventoryGrid.Modifier.Select);
            // One craft must raise the axe to Magic, spend exactly one rune (huge-1) and keep the
            // axe in the working slot.
            Check(Rarity.Of(item)==ItemRarity.Magic&&RuneChest.Count(c,"PT_RuneOfSpark")==huge-1&&c.GetInventory().ContainsItem(item),
                "native rune target applies crafting and spends exactly one vault rune");
            // The pt.gear marker is compared again after the invalid craft, after reopening, after
            // destruction and in the persistent copy.
            string markerAfterCraft=item.m_customData["pt.gear"];
            // Crafting the now-Magic axe again must not change its marker or spend a rune.
            Identify.ArmFromChest(c,"PT_RuneOfSpark");window.OnSelectedItem(window.m_containerGrid,item,item.m_gridPos,InventoryGrid.Modifier.Select);
            Check(RuneChest.Count(c,"PT_RuneOfSpark")==huge-1&&item.m_customData["pt.gear"]==markerAfterCraft,"invalid craft spends no rune and preserves item");
            Check(!c.CanBeRemoved(),"occupied working slot/ledger blocks hammer removal");
            // The foreign owner is set only for these two calls; the finally block restores it
            // even if a check throws.
            long foreignOwner=c.m_nview.GetZDO().GetOwner();c.m_nview.GetZDO().SetOwner(foreignOwner+12345L);
            try{Check(RuneChest.Withdraw(c,"PT_RuneOfSpark",p.GetInventory())==0&&!Identify.ArmFromChest(c,"PT_RuneOfSpark"),
                "non-owner cannot withdraw or arm currency");}finally{c.m_nview.GetZDO().SetOwner(foreignOwner);}
            // Closing and reopening forces the slot and balance to be read back, not kept from the
            // open window.
            window.Hide();yield return W(0.2f);window.Show(c,1);yield return W(ArenaBumpsMax);
            item=c.GetInventory().GetItemAt(0,0);
            // The failure label adds "(no item)" or "(item data differs)" and the shortfall huge
            // minus the current count.
            Check(item!=null&&item.m_customData["pt.gear"]==markerAfterCraft&&RuneChest.Count(c,"PT_RuneOfSpark")==huge-1,
                "closing/reopening preserves crafted item and full balance"+(item==null?" (no item)":item.m_customData.TryGetValue("pt.gear",out var got)&&got==markerAfterCraft?"":" (item data differs)")+
                " count delta "+(huge-RuneChest.Count(c,"PT_RuneOfSpark")));
            // Deposits a full stack of every third kind across all pages so the window shows a mix
            // of balances for the screenshot; kinds GiveRaw cannot produce are skipped.
            foreach(Runes.Kind kind in RuneChest.Slots().Where((_,i)=>i%3==0))
            {
                ItemDrop.ItemData test=GiveRaw(p,kind.Id);
                if(test!=null){test.m_stack=test.m_shared.m_maxStackSize;RuneChest.Deposit(c,p.GetInventory(),test,test.m_stack,false);}
            }
            // 123456 replaces the huge value so the screenshot shows a readable count and the
            // recovery check has an exact target.
            cache.Read()["PT_RuneOfSpark"].Count=123456;cache.Save();p.Message(MessageHud.MessageType.Center,"");
            yield return W(3f);yield return Shot("runevault-window",0.5f);
            // The ZDO uid is recorded before WearNTear.Destroy so the surviving object can be
            // found by network identity.
            window.Hide();ZDOID identity=c.m_nview.GetZDO().m_uid;c.GetComponent<WearNTear>().Destroy(null,true);yield return W(ArenaBumpsMax);
            // The match must be the very same Container object, now with the recovery prefab hash,
            // which shows the conversion happened in place rather than through a copy.
            Container retained=UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).FirstOrDefault(x=>x.m_nview.GetZDO().m_uid==identity);
            ItemDrop.ItemData retainedItem=retained?.GetInventory().GetItemAt(0,0);
            Check(retained!=null&&RuneChest.Count(retained,"PT_RuneOfSpark")==123456&&retainedItem!=null&&
                retainedItem.m_customData["pt.gear"]==markerAfterCraft&&retained==c&&retained.m_nview.GetZDO().GetPrefab()==StringExtensionMethods.GetStableHashCode("PT_RuneVaultRecovery"),
                "destruction retains exact item, currency and network identity without a copy/clear window");
            // With a balance of 123456, a withdrawal returns one full stack of max; the cache is
            // then emptied and destroyed with the same teardown as the stale sweep.
            if(retained!=null)
            {
                window.Show(retained,1);yield return W(ArenaBumpsMax);
                Check(RuneChest.Open(retained)&&RuneChest.Withdraw(retained,"PT_RuneOfSpark",p.GetInventory())==max,"recovery cache opens and withdraws normal stacks");
                window.Hide();retained.GetInventory().RemoveAll();
                retained.m_nview.GetZDO().Set("pt.runevault.v1",string.Empty);ZNetScene.instance.Destroy(retained.gameObject);
            }

            // Persistent fixture: left in the world as a recovery cache for a separate process restart.
            Container persistent=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"),p.transform.position+Vector3.left*2f,Quaternion.identity).GetComponent<Container>();
            window.Show(persistent,1);yield return W(0.2f);
            // Depositing one rune creates the ledger entry, which is then overwritten with the
            // huge balance.
            ItemDrop.ItemData sentinel=GiveRaw(p,"PT_RuneOfSpark");RuneChest.Deposit(persistent,p.GetInventory(),sentinel,1,false);
            persistent.GetComponent<RuneChest.Store>().Read()["PT_RuneOfSpark"].Count=huge;persistent.GetComponent<RuneChest.Store>().Save();
            // Copies the crafted axe (the recovered one if present) as a single item at slot 0,0
            // into the working inventory.
            ItemDrop.ItemData serialized=(retainedItem??item).Clone();serialized.m_stack=1;serialized.m_gridPos=new Vector2i(0,0);
            persistent.GetInventory().AddItem(serialized);persistent.Save();
            // The marker is stored under a separate ZDO key so a run after a restart has a value
            // to compare the recovered axe against.
            persistent.m_nview.GetZDO().Set("pt.selftest.vault.item",markerAfterCraft);Line("  persistent vault prepared for a separate process restart");
            // Unlike the spawned vault, this one is not torn down in the finally block; destroying
            // it should convert it to a recovery cache on its own ZDO.
            window.Hide();persistent.GetComponent<WearNTear>().Destroy(null,true);
            Check(RuneChest.IsRecovery(persistent),"persistent fixture converted to recovery on the original ZDO before disk save");
        }
        finally
        {
            window.Hide();
            // Runs even after an early exit, so the layout check is always reported.
            Check(window.m_container.sizeDelta==normalSize&&window.m_containerGrid.gameObject.activeSelf==gridWasActive,"ordinary container size and grid restored after closing");
            // Unity's overloaded null test treats an already destroyed GameObject as null, so this
            // branch is skipped when the vault was removed as a recovery cache above.
            if(temp!=null){temp.GetComponent<Container>().GetInventory().RemoveAll();temp.GetComponent<ZNetView>().GetZDO().Set("pt.runevault.v1",string.Empty);ZNetScene.instance.Destroy(temp);}
            Clear(p);Rows(Array.Empty<Mod>());
        }
        // Reports OK only when no Check failed, otherwise the number of failures.
        summary:
        Line("  runevault533: "+(bad==0?"OK":bad+" problem(s)"));
        Line("  errors: "+ErrStop());
    }
}
