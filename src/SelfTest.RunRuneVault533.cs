/*
 * Runs an in-game coroutine self-test of the rune vault container. It removes leftover vaults,
 * spawns a fresh one, opens it in the inventory GUI and drives RuneChest, RuneChestWindow and
 * Identify through deposits, withdrawals, the vanilla Take all and Place stacks buttons, crafting
 * in the working slot, ownership changes and destruction. Each check passes its condition, label
 * and the shared counter bad to gel, and the closing report prints OK only when bad is still zero.
 * Failures are staged with extra Inventory.m_onChanged handlers or moved ZDO ownership, and each
 * is undone in its own finally block. A last vault is left converted to a recovery cache for a
 * check after restart.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Numerics; using System.Reflection; using System.Text; using BepInEx; using HarmonyLib; using Jotunn.Utils; using UnityEngine; using UnityEngine.EventSystems; using PassiveTree.UI;
using Vector2 = UnityEngine.Vector2; using Vector3 = UnityEngine.Vector3; using Quaternion = UnityEngine.Quaternion;
namespace PassiveTree
{
public static partial class SelfTest
{
    public static IEnumerator RunRuneVault533(Player p)
    {
        // ErrStart is paired with the ErrStop call whose result ends the report.
        ErrStart();
        int bad = 0;
        // ToArena is yielded as a nested coroutine, so the test resumes only after that coroutine
        // has finished.
        Clear(p); Rows(); yield return ToArena(p);
        // Every scene Container that RuneChest.Is accepts counts as a leftover vault from an
        // earlier run and is torn down before the new fixture is spawned.
        var staleVaults = UnityEngine.Object.FindObjectsByType<Container>(
            FindObjectsSortMode.None)
            .Where(RuneChest.Is).ToArray();
        foreach (var stale in staleVaults)
        {
            // Ownership is claimed first so that the inventory clear, ledger reset and destroy
            // below are all done as the ZDO owner.
            stale.m_nview.ClaimOwnership();
            stale.GetInventory().RemoveAll();
            // The same teardown sequence (empty the inventory, reset the ledger key, destroy) is
            // used for the recovered cache and for the fixture in the outer finally.
            stale.m_nview.GetZDO().Set("pt.runevault.v1", "");
            ZNetScene.instance.Destroy(stale.gameObject);
        }
        Line("  stale synthetic vault fixtures removed: " + staleVaults.Length);
        yield return W(.2f);
        var inv = InventoryGui.instance;
        // The ordinary container panel's size and grid visibility are captured here so the outer
        // finally can check that closing the vault restored them.
        Vector2 beforeSize = inv.m_container.sizeDelta;
        bool beforeGridVisible = inv.m_containerGrid.gameObject.activeSelf;
        // b stays null until instantiation succeeds, so the outer finally cleans up only a vault
        // that actually exists.
        GameObject b = null;
        try
        {
            b = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"),
                p.transform.position + Vector3.right * 2, Quaternion.identity);
            var c = b.GetComponent<Container>();
            inv.Show(c, 1);
            yield return W(.5f);
            // The vault exposes a 1x1 working inventory; currency lives in the ledger rather than
            // in inventory slots.
            gel(RuneChest.Open(c) && c.GetInventory().GetWidth() == 1 &&
                c.GetInventory().GetHeight() == 1,
                "native open lock, one working slot and custom window available", ref bad);
            gel(RuneChestWindow.Visible, "vanilla currency panel visible", ref bad);
            // The sigil and essence used later depend on this rule: they have no slot, so Place
            // stacks must leave them in the backpack.
            gel(RuneChest.Slots().Count() == 20 &&
                RuneChest.Slots().All(k => k.Cat != Runes.RuneCat.Sigil &&
                !k.Id.StartsWith("PT_EssenceOf")),
                "only 20 runes/great runes/socket punches have dedicated slots", ref bad);
            // max is the full stack size and serves as the expected amount in several later
            // checks, including the withdrawal from the recovery cache.
            var spark = GiveRaw(p, "PT_RuneOfSpark"); int max = spark.m_shared.m_maxStackSize;
            spark.m_stack = max;
            gel(RuneChest.Deposit(c, p.GetInventory(), spark, max, false) &&
                RuneChest.Count(c, "PT_RuneOfSpark") == max &&
                !p.GetInventory().ContainsItem(spark),
                "whole stack deposited exactly once", ref bad);
            // The same spark reference is reused after it has left the backpack, so a second
            // deposit must be refused and the balance must stay at max.
            gel(!RuneChest.Deposit(c, p.GetInventory(), spark, max, false) &&
                RuneChest.Count(c, "PT_RuneOfSpark") == max,
                "stale duplicate deposit rejected", ref bad);
            gel(RuneChest.Withdraw(c, "PT_RuneOfSpark", p.GetInventory()) == max &&
                RuneChest.Count(c, "PT_RuneOfSpark") == 0 &&
                p.GetInventory().GetAllItems().Any(x =>
                x.m_dropPrefab.name == "PT_RuneOfSpark" && x.m_stack == max),
                "LMB withdraws a normal full stack", ref bad);
            // The withdrawal created a new stack in the backpack, so the earlier spark reference
            // is no longer the item the player holds.
            spark = p.GetInventory().GetAllItems().First(
                x => x.m_dropPrefab.name == "PT_RuneOfSpark");
            // With 3 in the ledger and max-3 in the backpack, LMB must return the 3 actually
            // stored, not a full stack.
            RuneChest.Deposit(c, p.GetInventory(), spark, 3, false);
            gel(RuneChest.Withdraw(c, "PT_RuneOfSpark", p.GetInventory()) == 3 &&
                RuneChest.Count(c, "PT_RuneOfSpark") == 0,
                "short balance withdraws only available amount", ref bad);
            spark = p.GetInventory().GetAllItems().First(
                x => x.m_dropPrefab.name == "PT_RuneOfSpark");
            // The player's spark total stays max, so after Take all empties the ledger, Place
            // stacks must bring it back to exactly max.
            RuneChest.Deposit(c, p.GetInventory(), spark, spark.m_stack, false);
            inv.OnTakeAll();
            gel(RuneChest.Count(c, "PT_RuneOfSpark") == 0,
                "vanilla Take all withdraws stored runes", ref bad);
            var sigil = GiveRaw(p, "PT_SigilFirstStorm");
            var essence = GiveRaw(p, "PT_EssenceOfLightning");
            inv.OnStackAll();
            gel(RuneChest.Count(c, "PT_RuneOfSpark") == max &&
                p.GetInventory().ContainsItem(sigil) &&
                p.GetInventory().ContainsItem(essence),
                "vanilla Place stacks stores runes and leaves sigils/essences in the backpack", ref bad);
            // The sigil and essence are removed so they cannot affect the callback checks that
            // follow.
            p.GetInventory().RemoveItem(sigil); p.GetInventory().RemoveItem(essence);
            var backpack = p.GetInventory();
            // Handlers are added with +=, and each finally assigns this saved delegate back, which
            // drops the test handler again.
            Action previousChanged = backpack.m_onChanged;
            var spike = GiveRaw(p, "PT_RuneOfSpark"); spike.m_stack = 7;
            var before = RuneChest.Count(c, "PT_RuneOfSpark"); bool fired = false;
            try
            {
                // The handler throws after the deposit has already removed the 7 runes, so the
                // deposit must return false, put the same item back with stack 7 and leave the
                // ledger at before.
                backpack.m_onChanged += () => { fired = true; throw new InvalidOperationException("self-test backpack failure"); };
                gel(!RuneChest.Deposit(c, backpack, spike, 7, false) &&
                    backpack.ContainsItem(spike) && spike.m_stack == 7 &&
                    RuneChest.Count(c, "PT_RuneOfSpark") == before,
                    "throw after removal restores the original stack reference and ledger", ref bad);
            }
            finally { backpack.m_onChanged = previousChanged; }
            fired = false;
            try
            {
                // Here the throw comes after the withdrawal adds runes to the backpack; any amount
                // merged into spike must be taken back, leaving its stack at 7 and the balance at
                // before.
                backpack.m_onChanged += () => { fired = true; throw new InvalidOperationException("self-test recipient failure"); };
                gel(RuneChest.Withdraw(c, "PT_RuneOfSpark", backpack) == 0 &&
                    spike.m_stack == 7 && RuneChest.Count(c, "PT_RuneOfSpark") == before,
                    "throw after addition restores partially merged stacks and ledger", ref bad);
            }
            finally { backpack.m_onChanged = previousChanged; }
            // nested starts at -1 so the check can tell a handler that never ran apart from one
            // whose re-entrant Withdraw returned 0.
            int nested = -1;
            try
            {
                backpack.m_onChanged += () =>
                { nested = RuneChest.Withdraw(c, "PT_RuneOfSpark", backpack); };
                // The outer deposit must still complete, raising the balance from before to before
                // + 7, while the nested call is refused.
                gel(RuneChest.Deposit(c, backpack, spike, 7, false) && nested == 0 &&
                    RuneChest.Count(c, "PT_RuneOfSpark") ==
                    before + 7, "inventory callback cannot re-enter a transfer", ref bad);
            }
            finally { backpack.m_onChanged = previousChanged; }
            // Variant 19 gives this spark metadata that differs from the stored rune, so it must
            // be refused without merging it into the ledger or erasing it.
            var mismatch = GiveRaw(p, "PT_RuneOfSpark"); mismatch.m_variant = 19;
            // The raw ledger string is kept so later checks can compare it exactly and restore it.
            var originalRecord = c.m_nview.GetZDO().GetString("pt.runevault.v1", "");
            gel(!RuneChest.Deposit(c, backpack, mismatch, 1, false) &&
                backpack.ContainsItem(mismatch) &&
                c.m_nview.GetZDO().GetString("pt.runevault.v1", "") == originalRecord,
                "currency with distinct native metadata is not merged or erased", ref bad);
            backpack.RemoveItem(mismatch);
            var retry = GiveRaw(p, "PT_RuneOfSpark");
            long originalOwner = c.m_nview.GetZDO().GetOwner();
            try
            {
                // Moving ZDO ownership to a different id inside the removal callback must cancel
                // the deposit and return the rune; the finally puts ownership back.
                backpack.m_onChanged += () => c.m_nview.GetZDO().SetOwner(originalOwner + 12345);
                gel(!RuneChest.Deposit(c, backpack, retry, 1, false) &&
                    backpack.ContainsItem(retry) &&
                    c.m_nview.GetZDO().GetString("pt.runevault.v1", "") == originalRecord,
                    "ownership lost inside removal callback cancels and restores deposit", ref bad);
            }
            finally { backpack.m_onChanged = previousChanged; c.m_nview.GetZDO().SetOwner(originalOwner); }
            // Ownership is moved again before a Ctrl-click (Modifier.Move) from the player grid,
            // which must neither move the rune nor place it in the working slot.
            c.m_nview.GetZDO().SetOwner(originalOwner + 12345);
            inv.OnSelectedItem(inv.m_playerGrid, retry, retry.m_gridPos,
                InventoryGrid.Modifier.Move);
            gel(backpack.ContainsItem(retry) && c.GetInventory().NrOfItems() == 0,
                "non-owner Ctrl-click cannot fall through to the vanilla transfer", ref bad);
            c.m_nview.GetZDO().SetOwner(originalOwner);
            backpack.RemoveItem(retry);
            // An unparsable ledger must block both transfers and hammer removal while keeping the
            // stored string unchanged; the saved record is restored afterwards.
            c.m_nview.GetZDO().Set("pt.runevault.v1", "invalid ledger, retained verbatim");
            var unsafeBalance = GiveRaw(p, "PT_RuneOfSpark");
            gel(!RuneChest.Deposit(c, backpack, unsafeBalance, 1, false) &&
                RuneChest.Withdraw(c, "PT_RuneOfSpark", backpack) == 0 &&
                backpack.ContainsItem(unsafeBalance) && !c.CanBeRemoved() &&
                c.m_nview.GetZDO().GetString("pt.runevault.v1", "") ==
                "invalid ledger, retained verbatim",
                "unreadable ledger fails closed without clearing items or stored bytes", ref bad);
            c.m_nview.GetZDO().Set("pt.runevault.v1", originalRecord);
            backpack.RemoveItem(unsafeBalance);
            var store = c.GetComponent<RuneChest.Store>();
            // This value is far beyond the range of a long (about 1.2e29 against 9.2e18), so only
            // a BigInteger ledger can hold it.
            var arbitrary = BigInteger.Parse("123456789012345678901234567890");
            store.Read()["PT_RuneOfSpark"].Count = arbitrary; store.Save();
            // The Store component is destroyed and re-added so the balance and item template
            // checked next must be read back from the ZDO, not from cached state.
            UnityEngine.Object.DestroyImmediate(store);
            store = c.gameObject.AddComponent<RuneChest.Store>();
            gel(RuneChest.Count(c, "PT_RuneOfSpark") == arbitrary &&
                RuneChest.Sample(c, "PT_RuneOfSpark")?.m_dropPrefab?.name ==
                "PT_RuneOfSpark", "arbitrarily large balance and item template reload exactly from ZDO", ref bad);
            Clear(p); var stone = ObjectDB.instance.GetItemPrefab("Stone")
                .GetComponent<ItemDrop>().m_itemData.Clone();
            stone.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Stone");
            stone.m_stack = stone.m_shared.m_maxStackSize;
            // Full Stone stacks are added until no more fit; the 200 cap ends the loop even if
            // CanAddItem never turns false.
            for (int i = 0; i < 200 && p.GetInventory().CanAddItem(stone); i++)
                p.GetInventory().AddItem(stone.Clone());
            gel(RuneChest.Withdraw(c, "PT_RuneOfSpark", p.GetInventory()) == 0 &&
                RuneChest.Count(c, "PT_RuneOfSpark") == arbitrary,
                "full player inventory refuses withdrawal without losing currency", ref bad);
            // Freeing one stack and adding sparks at max-2 leaves room for exactly two: with a
            // stack size of 50 the partial holds 48, Withdraw returns 2 and the ledger drops to
            // arbitrary-2.
            var room = p.GetInventory().GetAllItems().First(x => x.m_dropPrefab.name == "Stone");
            p.GetInventory().RemoveItem(room);
            var partial = GiveRaw(p, "PT_RuneOfSpark"); partial.m_stack = max - 2;
            gel(RuneChest.Withdraw(c, "PT_RuneOfSpark", p.GetInventory()) == 2 &&
                partial.m_stack == max &&
                RuneChest.Count(c, "PT_RuneOfSpark") == arbitrary - 2,
                "full inventory receives only the two runes fitting its partial stack", ref bad);
            // The balance is reset to arbitrary, undoing the 2 withdrawn above, before the
            // crafting checks.
            Clear(p); store.Read()["PT_RuneOfSpark"].Count = arbitrary; store.Save();
            // The axe is forced to Common with no pt.gear record, giving a known starting state
            // for the crafting checks.
            var rareSword = GiveRaw(p, "AxeFlint"); Rarity.Set(rareSword, ItemRarity.Common);
            rareSword.m_customData.Remove("pt.gear");
            Line("  working inventory before placement: " + c.GetInventory().GetWidth() +
                "x" + c.GetInventory().GetHeight() + " count=" +
                c.GetInventory().NrOfItems() + " contents=" + string.Join(",",
                c.GetInventory().GetAllItems().Select(x => x.m_dropPrefab.name + "@" + x.m_gridPos)));
            // The axe is put on the cursor and dropped on the window cell whose Id is null, which
            // must land it at (0,0) in the working inventory.
            inv.SetupDragItem(rareSword, p.GetInventory(), 1);
            RuneChestWindow.Click(UnityEngine.Object.FindObjectsByType<RuneChestWindow.Cell>(FindObjectsSortMode.None).First(x => x.Id == null),
                PointerEventData.InputButton.Left);
            yield return W(.3f); rareSword = c.GetInventory().GetItemAt(0, 0);
            gel(rareSword != null, "native drag places item into the working slot", ref bad);
            // Jumping to report from inside the try still runs the outer finally cleanup.
            if (rareSword == null) goto report;
            var workingInventory = c.GetInventory();
            var previousWorkingChanged = workingInventory.m_onChanged; bool craftFault = false;
            try
            {
                // A throw from the working inventory's change handler during Craft must leave the
                // axe Common, without pt.gear, and the balance unspent.
                workingInventory.m_onChanged += () => { craftFault = true; throw new InvalidOperationException("self-test craft failure"); };
                gel(!RuneChest.Craft(c, workingInventory, "PT_RuneOfSpark", rareSword, out _, out _) &&
                    Rarity.Of(rareSword) == ItemRarity.Common && !rareSword.m_customData.ContainsKey("pt.gear") &&
                    RuneChest.Count(c, "PT_RuneOfSpark") == arbitrary,
                    "failed craft restores original item and does not spend its rune", ref bad);
            }
            finally { workingInventory.m_onChanged = previousWorkingChanged; }
            // Arming from the vault and then selecting the axe in the container grid is the native
            // targeting path, and it must upgrade to Magic while spending exactly one rune.
            gel(Identify.ArmFromChest(c, "PT_RuneOfSpark"), "RMB arms rune directly from vault", ref bad);
            inv.OnSelectedItem(inv.m_containerGrid, rareSword, rareSword.m_gridPos,
                InventoryGrid.Modifier.Select);
            gel(Rarity.Of(rareSword) == ItemRarity.Magic &&
                RuneChest.Count(c, "PT_RuneOfSpark") == arbitrary - 1 &&
                c.GetInventory().ContainsItem(rareSword),
                "native rune target applies crafting and spends exactly one vault rune", ref bad);
            string magicRecord;
            // magicRecord snapshots the crafted record; without it the later comparisons cannot be
            // made.
            if (!rareSword.m_customData.TryGetValue("pt.gear", out magicRecord)) goto report;
            // A second spark on the now-Magic axe is the invalid craft: the balance must stay at
            // arbitrary-1 and the record must be unchanged.
            Identify.ArmFromChest(c, "PT_RuneOfSpark");
            inv.OnSelectedItem(inv.m_containerGrid, rareSword, rareSword.m_gridPos,
                InventoryGrid.Modifier.Select);
            gel(RuneChest.Count(c, "PT_RuneOfSpark") == arbitrary - 1 &&
                rareSword.m_customData["pt.gear"] == magicRecord,
                "invalid craft spends no rune and preserves item", ref bad);
            // Either the item in the working slot or the ledger balance keeps the vault from being
            // removed by the hammer.
            gel(!c.CanBeRemoved(), "occupied working slot/ledger blocks hammer removal", ref bad);
            long owner = c.m_nview.GetZDO().GetOwner();
            c.m_nview.GetZDO().SetOwner(owner + 12345);
            try
            {
                gel(RuneChest.Withdraw(c, "PT_RuneOfSpark", p.GetInventory()) == 0 &&
                    !Identify.ArmFromChest(c, "PT_RuneOfSpark"),
                    "non-owner cannot withdraw or arm currency", ref bad);
            }
            finally { c.m_nview.GetZDO().SetOwner(owner); }
            // Hiding and re-showing the vault checks that the crafted item and balance survive a
            // GUI close and reopen.
            inv.Hide();
            yield return W(.2f); inv.Show(c, 1); yield return W(.3f);
            rareSword = c.GetInventory().GetItemAt(0, 0);
            gel(rareSword != null && rareSword.m_customData["pt.gear"] == magicRecord &&
                RuneChest.Count(c, "PT_RuneOfSpark") == arbitrary - 1,
                "closing/reopening preserves crafted item and full balance", ref bad);
            // Every third slot's rune is deposited as a full stack to populate the window; ids
            // that GiveRaw cannot supply are skipped.
            foreach (var k in RuneChest.Slots().Where((_, i) => i % 3 == 0))
            {
                var s = GiveRaw(p, k.Id); if (s == null) continue;
                s.m_stack = s.m_shared.m_maxStackSize; RuneChest.Deposit(c, p.GetInventory(), s, s.m_stack, false);
            }
            // A small, readable balance replaces the huge one before the screenshot, and 123456
            // becomes the expected balance after destruction.
            store.Read()["PT_RuneOfSpark"].Count = 123456; store.Save();
            p.Message(MessageHud.MessageType.Center, "", 0, null);
            yield return W(3.0f);
            yield return Shot("runevault-window", .5f);
            inv.Hide();
            // The ZDO uid is kept to find the vault again after WearNTear destruction.
            var identity = c.m_nview.GetZDO().m_uid;
            c.GetComponent<WearNTear>().Destroy(null, true);
            yield return W(.3f);
            var recovered = UnityEngine.Object.FindObjectsByType<Container>(
                FindObjectsSortMode.None)
                .FirstOrDefault(x => x.m_nview.GetZDO().m_uid == identity);
            var recoveredItem = recovered?.GetInventory().GetItemAt(0, 0);
            // Destruction must change the prefab hash to the recovery prefab on the same ZDO and
            // object, keeping the item, the balance and the identity.
            gel(recovered != null && RuneChest.Count(recovered, "PT_RuneOfSpark") == 123456 &&
                recoveredItem != null && recoveredItem.m_customData["pt.gear"] == magicRecord &&
                recovered == c &&
                recovered.m_nview.GetZDO().GetPrefab() == "PT_RuneVaultRecovery".GetStableHashCode(),
                "destruction retains exact item, currency and network identity without a copy/clear window", ref bad);
            if (recovered != null)
            {
                inv.Show(recovered, 1); yield return W(.3f);
                // Because 123456 exceeds a full stack, the recovery cache must hand out exactly
                // one normal stack of max.
                gel(RuneChest.Open(recovered) && RuneChest.Withdraw(recovered, "PT_RuneOfSpark",
                    p.GetInventory()) == max, "recovery cache opens and withdraws normal stacks", ref bad);
                inv.Hide();
                recovered.GetInventory().RemoveAll(); recovered.m_nview.GetZDO().Set("pt.runevault.v1", ""); ZNetScene.instance.Destroy(recovered.gameObject);
            }
            // A process restart must prove that the complete vault state survived
            // the real world-save path: items, arbitrary balance and recovery.
            var persistent = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"),
                p.transform.position + Vector3.left * 2, Quaternion.identity).GetComponent<Container>();
            // The persistent vault gets one spark deposit, the huge balance, a copy of the crafted
            // item and a marker key holding magicRecord to compare after the restart.
            inv.Show(persistent, 1); yield return W(.2f);
            var persistentSpark = GiveRaw(p, "PT_RuneOfSpark");
            RuneChest.Deposit(persistent, p.GetInventory(), persistentSpark, 1, false);
            persistent.GetComponent<RuneChest.Store>().Read()["PT_RuneOfSpark"].Count = arbitrary;
            persistent.GetComponent<RuneChest.Store>().Save();
            // The recovered item is preferred; the earlier crafted reference is the fallback when
            // recovery found nothing.
            var persistentItem = (recoveredItem ?? rareSword).Clone();
            persistentItem.m_stack = 1; persistentItem.m_gridPos = new Vector2i(0, 0);
            persistent.GetInventory().AddItem(persistentItem);
            persistent.Save();
            persistent.m_nview.GetZDO().Set("pt.selftest.vault.item", magicRecord);
            Line("  persistent vault prepared for a separate process restart");
            // Destroying it through WearNTear converts it in place; it is never handed to
            // ZNetScene.Destroy, and the outer finally only touches b.
            inv.Hide(); persistent.GetComponent<WearNTear>().Destroy(null, true);
            gel(RuneChest.IsRecovery(persistent), "persistent fixture converted to recovery on the original ZDO before disk save", ref bad);
        }
        finally
        {
            // The finally runs both on normal completion and on the goto jumps to report.
            inv.Hide();
            gel(inv.m_container.sizeDelta == beforeSize &&
                inv.m_containerGrid.gameObject.activeSelf == beforeGridVisible,
                "ordinary container size and grid restored after closing", ref bad);
            // Unity's overloaded null check makes b compare as null once its object has been
            // destroyed, for example after the recovery cache was removed above.
            if (b != null)
            {
                b.GetComponent<Container>().GetInventory().RemoveAll();
                b.GetComponent<ZNetView>().GetZDO().Set("pt.runevault.v1", ""); ZNetScene.instance.Destroy(b);
            }
            Clear(p); Rows();
        }
        // report is reached after the try and finally, both normally and through the early gotos.
        report:
        Line("  runevault533: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
}
