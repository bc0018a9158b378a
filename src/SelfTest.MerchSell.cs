/*
 * Runs an in-game test of merchant selling and buying as one coroutine step. It first builds items
 * of each kind in the player's bag and checks which ones the sale rule offers, what each asks and
 * whether it needs a second click. It then sells and buys through Ragn's stall, Haldor's store,
 * Sigrid's window and a halls room merchant. Every sale is checked against the player's coins and
 * against the merchant's purse, which is read straight from the merchant's networked record under
 * pt.merch.purse. Requests go out with nonces and answer through callbacks, so the step waits on
 * busy flags or answer counts before it checks anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gems;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Selling to merchants: the rule in all its cases, then sales worked through at Ragn's counter, the same request
    /// twice at once, a lost answer cancelled on the next visit, and the same purse at Haldor's store, at Sigrid's and
    /// at a halls room merchant, with the coins going in and coming out
    /// </summary>
    private static IEnumerator MerchSellStep(Player p)
    {
        // ErrStart pairs with ErrStop on the last line, whose result is printed as this step's
        // errors. Resetting acBad here means the closing line counts only the failed checks of
        // this step.
        ErrStart();
        acBad = 0;
        // The same Clear runs on the early exit when no stall appears, and again at the very end.
        Clear(p);
        p.SetGodMode(true);
        // Yielded, so that everything below runs only after the move to the arena has finished.
        yield return ToArena(p);

        // Loot.Generate reads the catalogue, which may still be building while the scene already runs
        PassiveTree.Loot.LootCatalog.Ensure();

        // two stacks of coins — the check buys something, and one purchase must not leave the wallet empty
        Inventory inv = p.GetInventory();
        // The buy checks later compare Merchants.Coins before and after a purchase, so the wallet
        // must be able to cover each price for the difference to show up.
        inv.AddItem("Coins", 999, 1, 0, 0, "", false, false);
        inv.AddItem("Coins", 999, 1, 0, 0, "", false, false);

        // as in the other checks, a no-spawn sphere around the stage — otherwise an encounter of the open world can
        // kill Ragn during the tests, and the stall disappears with its trader and every window stops.
        NoMobs(p.transform.position);
        Vector3 fw = Fw(p);

        // the whole machinery: every kind is offered exactly when the rule says so
        ItemDrop.ItemData magic = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        // Each of these objects is later found by reference in Bag(p) and in the window rows. The
        // same objects must therefore stay the ones in the bag until they are sold or taken away.
        ItemDrop.ItemData rare = SellItemOf(p, "SwordIron", 1, ItemRarity.Rare);
        // Takes any item prefab whose name starts with PT_Unique_ and that carries an ItemDrop. If
        // none exists, the next check fails and uniq stays null.
        GameObject uniquePrefab = ObjectDB.instance.m_items.FirstOrDefault(g => g != null && g.name.StartsWith("PT_Unique_") && g.GetComponent<ItemDrop>() != null);
        Ac(uniquePrefab != null, "a unique item prefab exists: " + (uniquePrefab != null ? uniquePrefab.name : AgNone));
        ItemDrop.ItemData uniq = uniquePrefab != null ? SellItemOf(p, uniquePrefab.name, 1) : null;
        // The jewel is made rare so that it falls into the ask-twice case. Haldor's store uses it
        // later for its confirmation check.
        ItemDrop.ItemData jewel = SellItemOf(p, Jewels.All.First(k => k.Base != null).Id, 1, ItemRarity.Rare);
        ItemDrop.ItemData gem = SellItemOf(p, GemCatalog.All[0].PrefabId, 1);
        ItemDrop.ItemData c1 = SellItemOf(p, "PT_RuneOfInsight", 5);
        ItemDrop.ItemData c2 = SellItemOf(p, "PT_RuneOfWeaving", 3);
        ItemDrop.ItemData c3 = SellItemOf(p, "PT_RuneOfChange", 2);
        ItemDrop.ItemData c6 = SellItemOf(p, "PT_GreatRuneOfFate", 1);
        ItemDrop.ItemData commonGear = SellItemOf(p, "SwordIron", 1);
        ItemDrop.ItemData materials = SellItemOf(p, "Wood", 10);
        // Asking compares the asking price for the whole stack, not per piece. Five tier 1 runes
        // ask 5, three tier 2 ask 6 and two tier 3 ask 6, which makes 1, 2 and 3 coins a piece.
        // The single tier 6 rune asks 3.
        Asking(magic, 3, "magic gear");
        Asking(rare, 8, "rare gear");
        Asking(uniq, 25, "unique");
        Asking(jewel, 8, "rare jewel");
        Asking(gem, 3, "skill gem");
        Asking(c1, 5, "tier 1 currency x5");
        Asking(c2, 6, "tier 2 currency x3");
        Asking(c3, 6, "tier 3 currency x2");
        Asking(c6, 3, "tier 6 currency x1");
        // MerchantSale.Of returns null for anything the merchant will not buy, and a quote
        // otherwise.
        Ac(MerchantSale.Of(p, commonGear) == null && MerchantSale.Of(p, materials) == null, "common gear and plain materials are not bought");
        // Confirm on the quote decides whether the window asks first. Magic gear and tier 1
        // currency must sell on one click.
        Ac(MerchantSale.Of(p, rare).Confirm && (uniq == null || MerchantSale.Of(p, uniq).Confirm) && MerchantSale.Of(p, gem).Confirm && MerchantSale.Of(p, c6).Confirm && !MerchantSale.Of(p, magic).Confirm && !MerchantSale.Of(p, c1).Confirm,
            "rare, unique, gems and the best currency ask twice; magic and lower currency once");

        // …not what is used: worn …
        ItemDrop.ItemData worn = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        // The check waits before it reads m_equipped and the quote. The worn sword stays equipped
        // through most of the step, so the Ragn and Haldor list checks can require that it is
        // absent.
        p.EquipItem(worn, false);
        yield return W(ArenaBumpsMax);
        Ac(worn.m_equipped && MerchantSale.Of(p, worn) == null, "an equipped item is not offered");

        // … not locked …
        ItemDrop.ItemData pinned = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        // The cell is captured before locking. The lock predicate matches only this player and
        // this exact grid position, so pinned must not move afterwards.
        Vector2i pinAt = pinned.m_gridPos;
        // The key selftest.sell is removed again by QuickStack.Unlock at the end of the step.
        Selnotix.Api.QuickStack.Lock("selftest.sell", (pl, at) => pl == p && at.x == pinAt.x && at.y == pinAt.y);
        Ac(MerchantSale.Of(p, pinned) == null, "an item in a locked cell is not offered");

        // … not a quest item …
        ItemDrop.ItemData quest = SellItemOf(p, "PT_RuneOfInsight", 1);
        // The earlier flag is saved and put back right after the check, so the quest flag does not
        // outlive this one assertion.
        bool wasQuest = quest.m_shared.m_questItem;
        quest.m_shared.m_questItem = true;
        Ac(MerchantSale.Of(p, quest) == null, "a quest item is not offered");
        quest.m_shared.m_questItem = wasQuest;
        // Taken out of the bag so that the extra rune does not show up as a sellable row in the
        // windows below.
        TakeAway(p, quest);

        // … not a halls room's item: the rooms are no shop.
        ItemDrop.ItemData roomOne = ObjectDB.instance.m_items.Select(g => g.GetComponent<ItemDrop>()?.m_itemData).FirstOrDefault(d => d != null && HallMapItems.DefOf(d) != null);
        Ac(roomOne == null || MerchantSale.Of(p, new ItemDrop.ItemData { m_shared = roomOne.m_shared, m_dropPrefab = roomOne.m_dropPrefab, m_stack = 1 }) == null,
            "a halls room item is not bought");
        // The equipment setting is switched off for a second, the magic item's price is asked
        // again, and then the setting is restored to its former value rather than forced on.
        bool hadGear = Gear.Module.Enabled.Value;
        Gear.Module.Enabled.Value = false;
        yield return W(1f);
        Asking(magic, 3, "the rule works with the equipment system off");
        Gear.Module.Enabled.Value = hadGear;
        yield return W(1f);

        // Ragn's stall
        Vector3 at = p.transform.position + fw * 5f;
        // The spot five units ahead is snapped to the ground when solid ground is found within
        // 1000. Otherwise the player's height is kept.
        if (ZoneSystem.instance.GetSolidHeight(at, out float sh, 1000)) { at.y = sh; }
        // The stall's yaw comes from a look rotation towards -fw, so it faces the player.
        RagnStall ragn = RagnStall.SpawnAt(at, Quaternion.LookRotation(-fw).eulerAngles.y);
        NoMobs(at);
        Ac(ragn != null, "Ragn placed");
        // Every later section needs the stall, so without it the step cleans up and ends here.
        if (ragn == null) { Selnotix.Api.QuickStack.Unlock("selftest.sell"); Clear(p); Line("  merchsell: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop()); yield break; }
        yield return W(2f);

        // open the window the way the player does
        Vector3 counter = ragn.Counter;
        GameCamera cam = GameCamera.instance; if (cam != null) { cam.m_distance = 5f; }
        yield return Open(p, ragn.Trader, counter);
        yield return W(0.5f);

        // The record and its id both name Ragn's merchant. Purse checks read the record directly,
        // and requests address it by the id.
        ZDO zdo = ragn.GetComponent<ZNetView>().GetZDO(); ZDOID id = zdo.m_uid;
        // AskPurse only sends the request. PurseOf is read after a wait, once the answer has had
        // time to arrive.
        PassiveTree.Encounters.Merchants.AskPurse(id);
        yield return W(0.5f);
        Ac(PassiveTree.Encounters.Merchants.PurseOf(id) == 200, "a new merchant's purse: " + PassiveTree.Encounters.Merchants.PurseOf(id));
        // The fallback defaults -1 and -9 are chosen so that a missing key fails the check. The
        // stored period must equal PursePeriod of the same record.
        Ac(zdo.GetInt("pt.merch.purse", -1) == 200 && zdo.GetInt("pt.merch.pursep", -9) == PassiveTree.Encounters.Merchants.PursePeriod(zdo), "the purse lives on the merchant's record with its stock period");

        // the window: the rows are what the player can sell; what is worn, locked or common is not listed.
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelling(true);
        yield return W(0.6f);
        // TestIndex gives a negative index for any item that is not listed.
        Ac(TestIndex(worn) < 0 && TestIndex(pinned) < 0 && TestIndex(commonGear) < 0 && TestIndex(magic) >= 0,
            "the sell list: " + PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestShown + " items, without the worn, locked or common ones");
        Ac(PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestPurse.Contains("200"), "the window shows the merchant's purse: " + PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestPurse);
        yield return Shot("sell-ragn-list");

        // ── a magic item goes in one click, and its coins come with it ──
        int wallet = PassiveTree.Encounters.Merchants.Coins(p);
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelect(TestIndex(magic));
        yield return W(0.2f);
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.Sell();
        // Until waits up to four seconds for the window to leave its busy state after sending the
        // sale.
        yield return Until(() => !PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSaleBusy, 4f);
        yield return W(0.5f);
        Ac(!Bag(p).Contains(magic) && PassiveTree.Encounters.Merchants.Coins(p) == wallet + 3 && zdo.GetInt("pt.merch.purse", 0) == 197,
            "magic item sold: +" + (PassiveTree.Encounters.Merchants.Coins(p) - wallet) + " coins, purse " + zdo.GetInt("pt.merch.purse", 0));
        Ac(PassiveTree.Encounters.Merchants.Ledger(zdo).Count == 0, "the sale is crossed out of the ledger");

        // ── a rare item is asked about first — the same line buys nothing until it is said twice ──
        wallet = PassiveTree.Encounters.Merchants.Coins(p);
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelect(TestIndex(rare));
        yield return W(0.2f);
        // This first click on a rare item only asks. The item and the wallet must be unchanged,
        // and TestSale must report the question text.
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.Sell();
        yield return W(0.4f);
        Ac(Bag(p).Contains(rare) && PassiveTree.Encounters.Merchants.Coins(p) == wallet,
            "a rare item is not sold by the first click");
        Ac(PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSale(out string ask) && ask.Length > 0, "the window asks for the second click: " + ask);
        yield return Shot("sell-ragn-confirm", ArenaBumpsMax);

        // choosing another line takes the first back
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelect(TestIndex(c1));
        yield return W(0.2f);
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelect(TestIndex(rare));
        yield return W(0.2f);
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.Sell();
        yield return W(ArenaBumpsMax);
        Ac(Bag(p).Contains(rare), "choosing another row cancels the confirmation");
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.Sell();
        yield return Until(() => !PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSaleBusy, 4f);
        yield return W(0.5f);
        // A rare item asks 8, so the wallet rises by 8.
        Ac(!Bag(p).Contains(rare) && PassiveTree.Encounters.Merchants.Coins(p) == wallet + 8,
            "rare item sold on the second click: +" + (PassiveTree.Encounters.Merchants.Coins(p) - wallet));

        // ── a stack is sold whole, for what he asks per piece ──
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelling(false);
        yield return W(0.2f);
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelling(true);
        yield return W(ArenaBumpsMax);
        wallet = PassiveTree.Encounters.Merchants.Coins(p);
        // The stack size is read before the sale. Five tier 1 runes asking 1 each must add exactly
        // 5 coins.
        int runes = c1.m_stack;
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelect(TestIndex(c1));
        yield return W(0.2f);
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.Sell();
        yield return Until(() => !PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSaleBusy, 4f);
        yield return W(0.5f);
        Ac(!Bag(p).Contains(c1) && PassiveTree.Encounters.Merchants.Coins(p) == wallet + runes,
            "a stack sells whole: x" + runes + " for " + (PassiveTree.Encounters.Merchants.Coins(p) - wallet));

        // ── not enough coins: asked twice, he refuses: the stack stays, nothing changes ──
        zdo.Set("pt.merch.purse", 2); PassiveTree.Encounters.Merchants.AskPurse(id); yield return W(0.5f);
        wallet = PassiveTree.Encounters.Merchants.Coins(p);
        int mats = c3.m_stack;
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelect(TestIndex(c3));
        yield return W(0.2f);
        // Sell is clicked twice so that any refusal comes from the purse, not from a confirmation
        // still waiting.
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.Sell();
        yield return W(0.4f);
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.Sell();
        yield return Until(() => !PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSaleBusy, 4f);
        yield return W(0.5f);
        // Nothing may change: the stack count, the wallet and the purse of 2 all stay as they
        // were.
        Ac(Bag(p).Contains(c3) && c3.m_stack == mats && PassiveTree.Encounters.Merchants.Coins(p) == wallet && zdo.GetInt("pt.merch.purse", -1) == 2,
            "a short purse: refused, the stack stays, no coins (purse " + zdo.GetInt("pt.merch.purse", -1) + ")");
        yield return Shot("sell-ragn-short", ArenaBumpsMax);

        // two sales at once on a purse that pays for only one: one goes through, the other is refused for funds
        zdo.Set("pt.merch.purse", 5);
        yield return W(0.1f);
        ItemDrop.ItemData one = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        ItemDrop.ItemData two = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        MerchantSale.Quote quote = MerchantSale.Of(p, one);
        List<Merchants.Code> codes = new List<Merchants.Code>();
        // Both sends use fresh nonces and mark nothing on the bag items, so only the merchant's
        // side of the sale is exercised.
        Merchants.Send(Merchants.Op.Sell, id, Merchants.NewNonce(), quote.Kind, quote.Count, null, (c, _) => codes.Add(c));
        Merchants.Send(Merchants.Op.Sell, id, Merchants.NewNonce(), quote.Kind, quote.Count, null, (c, _) => codes.Add(c));
        yield return Until(() => codes.Count == 2, 4f);
        Ac(codes.Count == 2 && codes.Count(c => c == Merchants.Code.Ok) == 1 && codes.Count(c => c == Merchants.Code.NoFunds) == 1 && zdo.GetInt("pt.merch.purse", -1) == 2,
            "two sales at once on 5 coins: " + string.Join("/", codes) + ", purse " + zdo.GetInt("pt.merch.purse", -1));
        // The accepted sale stays in the ledger because it was never completed. Cancelling each
        // entry by its nonce must bring the purse back from 2 to 5.
        foreach (Merchants.Entry e in Merchants.Ledger(zdo))
        {
            Merchants.Send(Merchants.Op.Cancel, id, e.Nonce, 0, 0, null, null);
        }
        yield return W(0.4f);
        Ac(zdo.GetInt("pt.merch.purse", -1) == 5, "a cancelled sale gives its coins back: " + zdo.GetInt("pt.merch.purse", -1));
        TakeAway(p, one); TakeAway(p, two);

        // ── the same request sent twice is one decision, delivered once ──
        zdo.Set("pt.merch.purse", 200);
        ItemDrop.ItemData goneUnsure = SellItemOf(p, "SwordIron", 1, ItemRarity.Rare);
        MerchantSale.Quote ask2 = MerchantSale.Of(p, goneUnsure);
        string sellNonce = Merchants.NewNonce();
        // Decided is read before both sends. One decision must add exactly one to it, and the
        // purse must drop by 8 only once.
        int wallet2 = PassiveTree.Encounters.Merchants.Coins(p), charge = zdo.GetInt("pt.merch.purse", 0), decided = Merchants.Decided;
        // The item is marked with the sale's nonce under the same key that later checks expect to
        // be gone once a sale is settled.
        goneUnsure.m_customData["pt.merch.selling"] = sellNonce;
        List<Merchants.Entry> ans = new List<Merchants.Entry>();
        // Each answer appends its ledger entries. Two answers that carry the same nonce give ans a
        // count of 2 with matching nonces.
        Merchants.Send(Merchants.Op.Sell, id, sellNonce, ask2.Kind, ask2.Count, null, (c, l) => { if (l != null) { ans.AddRange(l); } });
        yield return W(ArenaBumpsMax);
        // the same request again, as after a lost answer
        Merchants.Send(Merchants.Op.Sell, id, sellNonce, ask2.Kind, ask2.Count, null, (c, l) => { if (l != null) { ans.AddRange(l); } });
        yield return Until(() => ans.Count >= 2, 4f);
        bool tookOnce = ans.Count == 2 && ans[0].Nonce == ans[1].Nonce && Merchants.Decided == decided + 1 && zdo.GetInt("pt.merch.purse", 0) == charge - 8;
        Ac(tookOnce, "a repeated request is one decision (" + (Merchants.Decided - decided) + "), purse " + zdo.GetInt("pt.merch.purse", 0));
        // Both answers are handed to Complete. The check after it wants the item gone and exactly
        // 8 coins, so the second completion must deliver nothing.
        if (ans.Count > 0) { MerchantSale.Complete(ans[0], id, out _, out _); if (ans.Count > 1) { MerchantSale.Complete(ans[1], id, out _, out _); } }
        yield return W(0.5f);
        Ac(!Bag(p).Contains(goneUnsure) && Merchants.Coins(p) == wallet2 + 8 && Merchants.Ledger(zdo).Count == 0, "delivered once: item gone, +" + (PassiveTree.Encounters.Merchants.Coins(p) - wallet2) + " coins, ledger " + Merchants.Ledger(zdo).Count);

        // ── an answer that is never acted on: the purse is charged, the next visit cancels the sale ──
        ItemDrop.ItemData goney = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        MerchantSale.Quote ask3 = MerchantSale.Of(p, goney);
        int coinsBefore = Merchants.Coins(p);
        charge = zdo.GetInt("pt.merch.purse", 0);
        bool got2 = false;
        string nonce3 = Merchants.NewNonce();
        goney.m_customData["pt.merch.selling"] = nonce3;
        // A magic item asks 3, so the purse must read charge minus 3 with one entry left in the
        // ledger.
        Merchants.Send(Merchants.Op.Sell, id, nonce3, ask3.Kind, ask3.Count, null, (c, l) => got2 = true);
        yield return Until(() => got2, 4f);
        yield return W(0.2f);
        Ac(zdo.GetInt("pt.merch.purse", 0) == charge - 3 && Merchants.Ledger(zdo).Count == 1, "a lost answer waits in the ledger, the purse charged");
        // the next meeting finds it unanswered: the charge is taken back, the item stays, the nonce is forgotten
        Merchants.Settle(id, p.transform.position);
        yield return W(0.8f);
        Ac(zdo.GetInt("pt.merch.purse", 0) == charge && Merchants.Ledger(zdo).Count == 0 && Bag(p).Contains(goney) && Merchants.Coins(p) == coinsBefore && !goney.m_customData.ContainsKey("pt.merch.selling"),
            "the next visit cancels it: the item stays free, no coins, purse restored");
        TakeAway(p, goney);

        // ── an item equipped meanwhile: no sale, and the charge is refunded ──
        ItemDrop.ItemData goneWorn = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        MerchantSale.Quote ask4 = MerchantSale.Of(p, goneWorn);
        int wallet3 = Merchants.Coins(p); charge = zdo.GetInt("pt.merch.purse", 0);
        string nonce4 = Merchants.NewNonce();
        Merchants.Entry entry = null;
        // SellWait is yielded until the entry comes back, so the purse has already been charged
        // before the item is equipped. The nonce marker is set only after equipping, so Complete
        // meets an item that is marked but worn.
        yield return SellWait(nonce4, null, id, ask4, (c, en) => entry = en);
        p.EquipItem(goneWorn, false);
        yield return W(0.2f);
        goneWorn.m_customData["pt.merch.selling"] = nonce4;
        // reason starts empty because Complete, which fills it, is skipped by the && when no entry
        // came back.
        string reason = "";
        // Complete must refuse here, and the check expects the purse back at charge with the
        // wallet unchanged.
        bool completed = entry != null && MerchantSale.Complete(entry, id, out _, out reason);
        yield return W(0.4f);
        Ac(!completed && Bag(p).Contains(goneWorn) && Merchants.Coins(p) == wallet3 && zdo.GetInt("pt.merch.purse", 0) == charge, "an item equipped meanwhile: no sale, purse refunded: " + reason);
        p.UnequipItem(goneWorn, false); TakeAway(p, goneWorn);
        // The worn sword is equipped again so that it is worn for Haldor's list check, which
        // requires that it is absent.
        p.EquipItem(worn, false);
        yield return W(ArenaBumpsMax);

        // ── a new stock period renews the purse: 200 again, wherever it was ──
        zdo.Set("pt.merch.purse", 11);
        // Setting the stored period one behind PursePeriod makes the record stale. AskPurse must
        // then refill the purse to 200, whatever the old 11.
        zdo.Set("pt.merch.pursep", PassiveTree.Encounters.Merchants.PursePeriod(zdo) - 1);
        PassiveTree.Encounters.Merchants.AskPurse(id);
        yield return W(0.5f);
        Ac(zdo.GetInt("pt.merch.purse", 0) == 200 && PassiveTree.Encounters.Merchants.PurseOf(id) == 200, "a new stock period gives a full purse: " + zdo.GetInt("pt.merch.purse", 0));

        // ── buying from him: a gamble goes into his purse, by the price he asks ──
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelling(false);
        yield return W(0.2f);
        zdo.Set("pt.merch.purse", 0);
        int gamble = PassiveTree.Encounters.MerchantsUi.RowPrice(0);
        // items is a snapshot of the bag, so NewIn can find what the purchase added and TakeAway
        // can remove it again.
        int wallet4 = Merchants.Coins(p); List<ItemDrop.ItemData> items = Bag(p);
        bool bought = PassiveTree.Encounters.MerchantsUi.Buy(0);
        yield return Until(() => !PassiveTree.Encounters.MerchantsUi.Busy, 6f);
        yield return W(0.5f);
        Ac(bought && zdo.GetInt("pt.merch.purse", 0) == gamble && PassiveTree.Encounters.Merchants.Coins(p) == wallet4 - gamble,
            "Ragn: a gamble of " + gamble + " goes into his purse: " + zdo.GetInt("pt.merch.purse", 0));
        TakeAway(p, NewIn(p, items));
        // Ragn's window is closed before the next merchant opens the vanilla store window.
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.Close();
        yield return W(ArenaBumpsMax);

        // ═══ Haldor: the vanilla store window, with his own purse ═══
        GameObject haldorPrefab = ZNetScene.instance.GetPrefab("Haldor");
        if (haldorPrefab != null)
        {
            // Cross(up, fw) lies on the ground plane at right angles to the facing, so Haldor
            // stands 8 units to one side of the stall. Sigrid later uses the opposite side.
            Vector3 hp = ragn.transform.position + Vector3.Cross(Vector3.up, fw) * 8f;
            if (ZoneSystem.instance.GetSolidHeight(hp, out float hph, 1000)) { hp.y = hph; }
            GameObject ho = UnityEngine.Object.Instantiate(haldorPrefab, hp, Quaternion.LookRotation(-fw));
            Trader hs = ho.GetComponent<Trader>();
            yield return W(1.5f);

            // open his store from in front of him
            Vector3 hat = hp + fw * 2.4f;
            if (ZoneSystem.instance.GetSolidHeight(hat, out float hph2, 1000)) { hat.y = hph2; }
            ZDO hzdo = ho.GetComponent<ZNetView>().GetZDO(); ZDOID hid = hzdo.m_uid;
            yield return Open(p, hs, hat);
            yield return W(0.5f);
            PassiveTree.Encounters.Merchants.AskPurse(hid);
            yield return W(0.5f);
            // The check requires that the store opens on the Goods tab, that the window is bound
            // to this very trader, and that he has his own purse of 200.
            Ac(PassiveTree.Encounters.MerchantsUi.Now == PassiveTree.Encounters.MerchantsUi.Mode.Goods && PassiveTree.Encounters.MerchantsUi.Haldor == hs
                && PassiveTree.Encounters.Merchants.PurseOf(hid) == 200, "Haldor's window opens on Goods, his own purse " + PassiveTree.Encounters.Merchants.PurseOf(hid));
            Ac(PassiveTree.Encounters.MerchantsUi.PurseLabelText.Contains("200"), "the store window shows the merchant's purse: " + PassiveTree.Encounters.MerchantsUi.PurseLabelText);
            yield return Shot("sell-haldor-goods");

            // Goods: a purchase at the store
            StoreGui store = StoreGui.instance; List<Trader.TradeItem> goods = hs.GetAvailableItems();
            // goodPrice falls back to 0 for an empty list, but the buy below runs only when there
            // is a row and the wallet can pay for it.
            int goodPrice = goods.Count > 0 ? goods[0].m_price : 0;
            // The purse is zeroed so that after the purchase it must hold exactly goodPrice.
            hzdo.Set("pt.merch.purse", 0);                                                 // a buy fills his purse — by the price, as at Ragn's
            int wallet5 = Merchants.Coins(p);
            if (goods.Count > 0 && Merchants.Coins(p) >= goodPrice)
            {
                // yield return null waits one frame so the selection applies before the buy call.
                PassiveTree.Encounters.MerchantsUi.Select(0); yield return null;          // select the first row
                store.OnBuyItem();      // the same call the buy button makes
                yield return W(0.6f);
                Ac(Merchants.Coins(p) == wallet5 - goodPrice && hzdo.GetInt("pt.merch.purse", -1) == goodPrice,
                    "a Goods purchase of " + goodPrice + ": purse " + hzdo.GetInt("pt.merch.purse", -1));
            }
            else { Line("  (no goods to buy in the test world)"); }

            // Sell tab: the same offers as at Ragn's, with their tooltips
            hzdo.Set("pt.merch.purse", 200); store = null;
            PassiveTree.Encounters.MerchantsUi.SetTab(PassiveTree.Encounters.MerchantsUi.Mode.Sell);
            yield return W(0.5f);
            // The Sell tab must list exactly what MerchantSale.Offers gives for the player, the
            // same rule as Ragn's list, and every row must have its tooltip bound.
            Ac(PassiveTree.Encounters.MerchantsUi.RowCount == PassiveTree.Encounters.MerchantSale.Offers(p).Count
                && PassiveTree.Encounters.MerchantsUi.TipsBound() == PassiveTree.Encounters.MerchantsUi.RowCount,
                "the Sell tab lists " + PassiveTree.Encounters.MerchantsUi.RowCount + " items with their tooltips");
            Ac(Enumerable.Range(0, PassiveTree.Encounters.MerchantsUi.RowCount).All(i => !ReferenceEquals(PassiveTree.Encounters.MerchantsUi.RowItem(i), worn) && !ReferenceEquals(PassiveTree.Encounters.MerchantsUi.RowItem(i), pinned)),
                "worn and locked items are not in the list");
            yield return Shot("sell-haldor-list");

            // a rare item asks twice here too: the first click only arms the row
            wallet5 = Merchants.Coins(p);
            // Sell returns false on the first click, which only arms the row. The last line of
            // Details holds the question.
            int askRow = RowOf(jewel);
            PassiveTree.Encounters.MerchantsUi.Select(askRow); yield return null;
            bool asksOnce = PassiveTree.Encounters.MerchantsUi.Sell(askRow);
            yield return W(0.2f);
            Ac(!asksOnce && PassiveTree.Encounters.MerchantsUi.Armed && Bag(p).Contains(jewel),
                "the store asks twice for a rare jewel: " + PassiveTree.Encounters.MerchantsUi.Details.Split('\n').Last());
            yield return Shot("sell-haldor-confirm");

            // one more click on the same row is taken as the word
            PassiveTree.Encounters.MerchantsUi.Sell(askRow);
            yield return Until(() => !PassiveTree.Encounters.MerchantsUi.Busy, 4f);
            yield return W(0.5f);
            Ac(!Bag(p).Contains(jewel) && Merchants.Coins(p) == wallet5 + 8 && hzdo.GetInt("pt.merch.purse", 0) == 192,
                "sold at the vanilla window: +" + (PassiveTree.Encounters.Merchants.Coins(p) - wallet5) + ", purse " + hzdo.GetInt("pt.merch.purse", 0));
            Ac(PassiveTree.Encounters.MerchantsUi.RowCount >= 0 && !PassiveTree.Encounters.MerchantsUi.Busy, "the list refreshed after the sale");

            // back to Goods, then the store closes and Haldor goes
            PassiveTree.Encounters.MerchantsUi.SetTab(PassiveTree.Encounters.MerchantsUi.Mode.Goods);
            yield return W(0.2f);
            StoreGui.instance.Hide();
            yield return W(0.2f);
            ZNetScene.instance.Destroy(ho);
        }
        else { Ac(false, "Haldor prefab"); }

        // ── Sigrid: sells and buys through the same window ──
        Vector3 sfar = ragn.transform.position - Vector3.Cross(Vector3.up, fw) * 8f;
        if (ZoneSystem.instance.GetSolidHeight(sfar, out float shSig, 1000)) { sfar.y = shSig; }
        // ArriveHere returns her record. The loop then polls Sigrid.All every quarter second, for
        // up to six seconds, for the instance bound to that record.
        ZDO sz = PassiveTree.Encounters.SigridDirector.ArriveHere(sfar, 0f);
        PassiveTree.Encounters.Sigrid sigrid = null;
        for (float e = 0; e < 6f && sigrid == null; e += 0.25f) { sigrid = Sigrid.All.FirstOrDefault(s => s.View != null && s.View.IsValid() && ReferenceEquals(s.View.GetZDO(), sz)); yield return W(0.25f); }
        Ac(sigrid != null, "Sigrid arrived");
        if (sigrid != null)       // step clear first, to open beside her
        {
            // The player is moved 3 units in front of her and the body is put to sleep, so it does
            // not drift before the window opens.
            p.transform.position = sfar + fw * 3f;
            p.m_body?.Sleep();
            yield return W(1f);
            sigrid.OpenWindow();
            yield return W(1.0f);
            PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelling(true);
            yield return W(0.6f);
            PassiveTree.Encounters.Merchants.AskPurse(sz.m_uid);
            yield return W(0.4f);
            Ac(PassiveTree.Encounters.HallMaps.HallMapShopWindow.IsOpen && PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestPurse.Contains("200"),
                "Sigrid: her own purse: " + PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestPurse);
            yield return Shot("sell-sigrid-list");

            wallet = PassiveTree.Encounters.Merchants.Coins(p);
            // Whatever row 0 holds is sold, so its price is not known in advance and the check
            // accepts any gain with the purse below 200. A second Sell is sent only if that item's
            // quote asks for confirmation.
            ItemDrop.ItemData sellHer = PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestShownRow(0).Item;
            PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelect(0);
            yield return W(0.2f);
            PassiveTree.Encounters.HallMaps.HallMapShopWindow.Sell();
            yield return W(ArenaBumpsMax);
            if (MerchantSale.Of(p, sellHer)?.Confirm == true) { PassiveTree.Encounters.HallMaps.HallMapShopWindow.Sell(); }
            yield return Until(() => !PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSaleBusy, 4f);
            yield return W(0.5f);
            Ac(!Bag(p).Contains(sellHer) && Merchants.Coins(p) > wallet && sz.GetInt("pt.merch.purse", 0) < 200,
                "Sigrid buys: +" + (PassiveTree.Encounters.Merchants.Coins(p) - wallet) + ", her purse " + sz.GetInt("pt.merch.purse", 0));

            // … and what she sells goes into the same purse
            PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelling(false);
            yield return W(ArenaBumpsMax);
            // The first unsold row with an item and a cost the wallet can pay is picked. When no
            // row qualifies, the purchase check is skipped.
            int pick = -1;
            for (int i = 0; i < PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestRows; i++)
            {
                PassiveTree.Encounters.HallMaps.ShopRow r = PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestRow(i);
                if (!r.Sold && r.Item != null && r.Cost > 0 && r.Cost <= PassiveTree.Encounters.Merchants.Coins(p)) { pick = i; break; }
            }
            if (pick >= 0)
            {
                int hers = sz.GetInt("pt.merch.purse", 0), price = PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestRow(pick).Cost;
                List<ItemDrop.ItemData> from = Bag(p);
                PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelect(pick); yield return W(0.2f);
                PassiveTree.Encounters.HallMaps.HallMapShopWindow.Buy();
                yield return Until(() => !PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestBusy, 5f);
                yield return W(0.6f);
                Ac(sz.GetInt("pt.merch.purse", 0) == hers + price, "bought from Sigrid for " + price + ": her purse " + sz.GetInt("pt.merch.purse", 0));
                TakeAway(p, NewIn(p, from));
            }
            PassiveTree.Encounters.HallMaps.HallMapShopWindow.Close();
            yield return W(ArenaBumpsMax);
        }

        // a halls room merchant, opened through a test gate
        string room = "merchsell-gate";
        PassiveTree.Encounters.HallMaps.HallMapServer.TestGates[room] = new PassiveTree.Encounters.HallMaps.HallMapServer.GateInfo { Found = true, Level = 100, Biome = PassiveTree.Encounters.Halls.Theme.Plains, Pos = p.transform.position };
        PassiveTree.Encounters.HallMaps.HallMapShopWindow.Open(room);
        yield return Until(() => PassiveTree.Encounters.HallMaps.HallMapShopWindow.View != null, 6f);
        yield return W(0.6f);
        PassiveTree.Encounters.HallMaps.HallMapShop.View view = PassiveTree.Encounters.HallMaps.HallMapShopWindow.View;
        Ac(view != null, "the room merchant's view");
        if (view != null)
        {
            // view.Shop serves both as the id for the purse request and, below, to look up the
            // shop's record.
            PassiveTree.Encounters.Merchants.AskPurse(view.Shop);
            yield return W(0.4f);
            PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelling(true);
            yield return W(0.6f);
            Ac(PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestPurse.Contains("200") && PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestShown > 0,
                "the room merchant buys too: " + PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestPurse + ", " + PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestShown + " rows");
            yield return Shot("sell-hall-list");
            // whatever is listed first is sold
            wallet = PassiveTree.Encounters.Merchants.Coins(p);
            // As with Sigrid, the first listed item is sold, with a second click only when its
            // quote asks for one.
            ItemDrop.ItemData sellRoom = PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestShownRow(0).Item;
            PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelect(0);
            yield return W(0.2f);
            PassiveTree.Encounters.HallMaps.HallMapShopWindow.Sell();
            yield return W(ArenaBumpsMax);
            if (MerchantSale.Of(p, sellRoom)?.Confirm == true) { PassiveTree.Encounters.HallMaps.HallMapShopWindow.Sell(); }
            yield return Until(() => !PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSaleBusy, 4f);
            yield return W(0.5f);
            // The purse is read from the local copy of the shop's record. When that copy is null,
            // the check fails and the buy part is skipped.
            ZDO replica = ZDOMan.instance.GetZDO(view.Shop);
            Ac(!Bag(p).Contains(sellRoom) && Merchants.Coins(p) > wallet && replica != null && replica.GetInt("pt.merch.purse", 0) < 200,
                "the room merchant pays: +" + (PassiveTree.Encounters.Merchants.Coins(p) - wallet) + ", purse " + (replica != null ? replica.GetInt("pt.merch.purse", 0) : -1));
            PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelling(false);
            yield return W(0.2f);

            // ── …and sells, into the same purse ──
            if (replica != null)
            {
                int hisPurse = replica.GetInt("pt.merch.purse", 0);
                PassiveTree.Encounters.HallMaps.ShopRow first = PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestRow(0);
                int price = first.Cost;
                wallet = PassiveTree.Encounters.Merchants.Coins(p);
                List<ItemDrop.ItemData> kept = Bag(p);
                PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestSelect(0);
                PassiveTree.Encounters.HallMaps.HallMapShopWindow.Buy();
                yield return Until(() => !PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestBusy, 5f);
                yield return W(ArenaFlat);
                // The purse must rise by the row's cost, and the wallet must fall by the same
                // amount.
                Ac(PassiveTree.Encounters.Merchants.Coins(p) == wallet - price && replica.GetInt("pt.merch.purse", 0) == hisPurse + price,
                    "the room merchant's sale of " + price + " goes into his purse: " + replica.GetInt("pt.merch.purse", 0));
                TakeAway(p, NewIn(p, kept));
                // Both the purse and the pt.merch.renew counter are changed. A bumped renew
                // counter stands for the new stock period, so AskPurse must answer with 200
                // instead of 3.
                replica.Set("pt.merch.purse", 3);                                     // a new stock period: the purse starts anew
                replica.Set("pt.merch.renew", replica.GetInt("pt.merch.renew", 0) + 1);
                PassiveTree.Encounters.Merchants.AskPurse(view.Shop);
                yield return W(0.5f);
                Ac(replica.GetInt("pt.merch.purse", 0) == 200, "a renewed stock renews the purse: " + replica.GetInt("pt.merch.purse", 0));
            }
            PassiveTree.Encounters.HallMaps.HallMapShopWindow.Close();
            yield return W(ArenaBumpsMax);
        }

        // clean up the test gate, the lock and the stall
        PassiveTree.Encounters.HallMaps.HallMapShop.Forget(room);
        PassiveTree.Encounters.HallMaps.HallMapServer.TestGates.Remove(room);
        Selnotix.Api.QuickStack.Unlock("selftest.sell");

        // The stall is destroyed before the final Clear. The summary line then reports OK only
        // when no check failed since acBad was reset.
        ZNetScene.instance.Destroy(ragn.gameObject);
        Clear(p);
        Line("  merchsell: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());

        // The merchant's quote for the whole stack must be the expected price.
        void Asking(ItemDrop.ItemData item, int price, string what)
        {
            MerchantSale.Quote q = item != null ? MerchantSale.Of(p, item) : null;
            Ac(q != null && q.Total == price, what + ": asks " + (q != null ? q.Total.ToString() : "nothing") + " (expected " + price + ")");
        }

        // The item's row in the shop window's sell list, or -1 when it is not listed.
        int TestIndex(ItemDrop.ItemData item)
        {
            for (int i = 0; i < PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestShown; i++)
                if (ReferenceEquals(PassiveTree.Encounters.HallMaps.HallMapShopWindow.TestShownRow(i)?.Item, item)) return i;
            return -1;
        }

        // The item's row in the trader's Sell tab, or -1 when it is not listed.
        int RowOf(ItemDrop.ItemData item)
        {
            for (int i = 0; i < PassiveTree.Encounters.MerchantsUi.RowCount; i++)
                if (ReferenceEquals(PassiveTree.Encounters.MerchantsUi.RowItem(i), item)) return i;
            return -1;
        }
    }
}
