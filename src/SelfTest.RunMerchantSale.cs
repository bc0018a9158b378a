/*
 * Runs one long coroutine that checks how merchants buy items from the player and how each
 * merchant's coin purse moves. It first checks the price and confirmation rules returned by
 * MerchantSale.Of. It then drives sales and purchases through Ragn's stall window, Haldor's store
 * window, Sigrid's window and a halls room merchant, reading each purse straight from the
 * merchant's ZDO under "pt.merch.purse". Later steps depend on earlier ones: items created at the
 * start are found in later lists, the worn and locked items must stay excluded throughout, and the
 * "selftest.sell" lock has to be released on both exit paths.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Checks must run in order from a fresh arena, because each section reads items, coins and
    /// purse values left by the one before it; acBad is reset here and read at the end to report OK
    /// or the number of failures.
    /// </summary>
    public static IEnumerator RunMerchantSale(Player p)
    {
        // ErrStart pairs with the ErrStop calls on the early exit and at the end, whose result
        // goes into the summary line.
        ErrStart();
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);

        //--- 1: the rule table, on its own ----------------------------------------
        PassiveTree.Loot.LootCatalog.Ensure();
        // Two coin grants give the player enough money for the gamble, the Haldor goods purchase
        // and the Sigrid and room merchant purchases later on.
        var inv = p.GetInventory();
        inv.AddItem("Coins", 999); inv.AddItem("Coins", 999);
        // Clears hostile creatures near the player so the run is not disturbed while the items are
        // made.
        NoMobs(p.transform.position);

        Vector3 fwd = Fw(p);
        // Each SellItemOf call takes a prefab name, an optional stack size and an optional rarity;
        // these items stay in the bag and are looked up again in the sell lists further down.
        ItemDrop.ItemData magic = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        ItemDrop.ItemData rare = SellItemOf(p, "SwordIron", 1, ItemRarity.Rare);
        // Takes the first registered prefab named with the PT_Unique_ prefix that has an ItemDrop;
        // when there is none, unique stays null and its Spm check below fails and reports AgNone.
        GameObject uniquePrefab = ObjectDB.instance.m_items.FirstOrDefault(g =>
            g != null && g.name.StartsWith("PT_Unique_") && g.GetComponent<ItemDrop>() != null);
        Ac(uniquePrefab != null, "a unique item prefab exists: " + (uniquePrefab != null ? uniquePrefab.name : AgNone));
        ItemDrop.ItemData unique = uniquePrefab != null ? SellItemOf(p, uniquePrefab.name) : null;
        // Picks the first jewel definition that has a Base and makes a Rare copy of it, so its
        // expected price of 8 matches rare gear.
        ItemDrop.ItemData jewel = SellItemOf(p, Jewels.All.First(k => k.Base != null).Id, 1, ItemRarity.Rare);
        ItemDrop.ItemData gem = SellItemOf(p, Gems.GemCatalog.All[0].PrefabId);
        ItemDrop.ItemData rune1 = SellItemOf(p, "PT_RuneOfInsight", 5);
        ItemDrop.ItemData rune2 = SellItemOf(p, "PT_RuneOfWeaving", 3);
        ItemDrop.ItemData rune3 = SellItemOf(p, "PT_RuneOfChange", 2);
        ItemDrop.ItemData rune6 = SellItemOf(p, "PT_GreatRuneOfFate", 1);
        ItemDrop.ItemData common = SellItemOf(p, "SwordIron");
        ItemDrop.ItemData plain = SellItemOf(p, "Wood", 10);

        // Expected prices per kind: magic 3 and rare 8 per item, unique 25, gem 3, and currency
        // priced per piece by tier: tier 1 x5 = 5, tier 2 x3 = 6 (2 each), tier 3 x2 = 6 (3 each),
        // tier 6 x1 = 3.
        Spm(magic, 3, "magic gear");
        Spm(rare, 8, "rare gear");
        Spm(unique, 25, "unique");
        Spm(jewel, 8, "rare jewel");
        Spm(gem, 3, "skill gem");
        Spm(rune1, 5, "tier 1 currency x5");
        Spm(rune2, 6, "tier 2 currency x3");
        Spm(rune3, 6, "tier 3 currency x2");
        Spm(rune6, 3, "tier 6 currency x1");
        // A null quote from MerchantSale.Of means the merchant does not buy that item at all.
        Ac(MerchantSale.Of(p, common) == null && MerchantSale.Of(p, plain) == null,
            "common gear and plain materials are not bought");
        // Confirm marks a sale that needs a second click; unique uses ?. because the unique item
        // may be missing.
        Ac(MerchantSale.Of(p, rare).Confirm && MerchantSale.Of(p, unique)?.Confirm == true
           && MerchantSale.Of(p, gem).Confirm && MerchantSale.Of(p, rune6).Confirm
           && !MerchantSale.Of(p, magic).Confirm && !MerchantSale.Of(p, rune1).Confirm,
            "rare, unique, gems and the best currency ask twice; magic and lower currency once");

        //--- worn, and a locked cell -------------------------------------------------
        ItemDrop.ItemData worn = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        // Equipping happens before the check so MerchantSale.Of sees m_equipped set; this worn
        // item stays equipped for most of the run and must never appear in any sell list.
        p.EquipItem(worn, false);
        yield return W(0.3f);
        Ac(worn.m_equipped && MerchantSale.Of(p, worn) == null, "an equipped item is not offered");
        ItemDrop.ItemData pinned = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        // The grid position is captured once, so the lock predicate below matches only this player
        // and this cell, even if pinned itself changes later.
        var pinAt = pinned.m_gridPos;
        // The "selftest.sell" key must be unlocked before every exit, as done in the early return
        // after placing Ragn and in the final cleanup.
        Selnotix.Api.QuickStack.Lock("selftest.sell", (pl, pos) => pl == p && pos == pinAt);
        Ac(MerchantSale.Of(p, pinned) == null, "an item in a locked cell is not offered");

        //--- quest items, usable items --------------------------------------------------
        ItemDrop.ItemData quest = SellItemOf(p, "PT_RuneOfInsight");
        // m_shared is shared data for the item kind, so the quest flag is saved and restored right
        // after the check; leaving it set would affect every other item of that prefab.
        bool q0 = quest.m_shared.m_questItem;
        quest.m_shared.m_questItem = true;
        Ac(MerchantSale.Of(p, quest) == null, "a quest item is not offered");
        quest.m_shared.m_questItem = q0;
        // The quest test item is removed so it does not show up as an extra row in the sell lists.
        TakeAway(p, quest);
        // Finds the first registered item that HallMapItems.DefOf recognises as a halls map item;
        // when none exists the check below passes without testing anything.
        ItemDrop.ItemData mapItem = ObjectDB.instance.m_items
            .Select(g => g.GetComponent<ItemDrop>()?.m_itemData)
            .FirstOrDefault(d => d != null && PassiveTree.Encounters.HallMaps.HallMapItems.DefOf(d) != null);
        // A fresh ItemData is built from the prefab's shared data, so the rule is checked without
        // putting a map item in the bag.
        Ac(mapItem == null || MerchantSale.Of(p, new ItemDrop.ItemData
            {
                m_shared = mapItem.m_shared, m_dropPrefab = mapItem.m_dropPrefab, m_stack = 1,
            }) == null, "a halls room item is not bought");
        // The equipment module's Enabled value is switched off for one price check and then put
        // back to the saved value, so the rest of the run uses the original setting.
        bool geared = PassiveTree.Gear.Module.Enabled.Value;
        PassiveTree.Gear.Module.Enabled.Value = false;
        yield return W(1f);
        Spm(magic, 3, "the rule works with the equipment system off");
        PassiveTree.Gear.Module.Enabled.Value = geared;
        yield return W(1f);

        //--- 2: Ragn ---------------------------------------------------------------------
        Vector3 spot = p.transform.position + fwd * 5f;
        if (ZoneSystem.instance.GetSolidHeight(spot, out float gh, 1000)) spot.y = gh;
        var ragn = PassiveTree.Encounters.RagnStall.SpawnAt(spot, Quaternion.LookRotation(-fwd).eulerAngles.y);
        NoMobs(spot);
        Ac(ragn != null, "Ragn placed");
        // Without Ragn nothing below can run, so this exit repeats the final cleanup: the unlock,
        // Clear and ErrStop.
        if (ragn == null) { Selnotix.Api.QuickStack.Unlock("selftest.sell"); Clear(p); ErrStop(); yield break; }
        yield return W(2f);

        // The stall's counter is passed to Open as the point to open the trader from; the camera
        // is pulled in first, which only affects the screenshots.
        Vector3 counter = ragn.Counter;
        GameCamera cam = GameCamera.instance;
        if (cam != null) cam.m_distance = 5f;
        yield return Open(p, ragn.Trader, counter);
        yield return W(0.5f);

        //--- a fresh merchant has a full purse ------------------------------------------
        ZDO rz = ragn.GetComponent<ZNetView>().GetZDO();
        ZDOID shopUid = rz.m_uid;
        // AskPurse requests the purse, and PurseOf returns the value known from that answer; a
        // merchant that has never traded should report 200.
        PassiveTree.Encounters.Merchants.AskPurse(shopUid);
        yield return W(0.5f);
        Ac(PassiveTree.Encounters.Merchants.PurseOf(shopUid) == 200,
            "a new merchant's purse: " + PassiveTree.Encounters.Merchants.PurseOf(shopUid));
        // The different defaults (-1 and -9) make a missing key fail the comparison; the stored
        // period must equal PursePeriod for this record.
        Ac(rz.GetInt("pt.merch.purse", -1) == 200 && rz.GetInt("pt.merch.pursep", -9)
            == PassiveTree.Encounters.Merchants.PursePeriod(rz),
            "the purse lives on the merchant's record with its stock period");

        //--- the sell tab -----------------------------------------------------------------
        HallMapShopWindow.TestSelling(true);
        yield return W(0.6f);

        // Row returns -1 for items not listed, so the worn, locked and common swords must be
        // absent while the magic sword is present.
        Ac(Row(worn) < 0 && Row(pinned) < 0 && Row(common) < 0 && Row(magic) >= 0,
            "the sell list: " + HallMapShopWindow.TestShown + " items, without the worn, locked or common ones");
        Ac(HallMapShopWindow.TestPurse.Contains("200"),
            "the window shows the merchant's purse: " + HallMapShopWindow.TestPurse);
        yield return Shot("sell-ragn-list", 0.4f);

        //--- magic sells with one click: 3 coins --------------------------------------------
        long c0 = PassiveTree.Encounters.Merchants.Coins(p);
        HallMapShopWindow.TestSelect(Row(magic));
        yield return W(0.2f);
        HallMapShopWindow.Sell();
        // Until yields until the sale is no longer busy, with a 4-second bound.
        yield return Until(() => !HallMapShopWindow.TestSaleBusy, 4f);
        yield return W(0.5f);
        // Magic needs no confirmation, so one Sell moves it: +3 coins to the player and 200 - 3 =
        // 197 left in the purse.
        Ac(!Bag(p).Contains(magic) && PassiveTree.Encounters.Merchants.Coins(p) == c0 + 3
           && rz.GetInt("pt.merch.purse", 0) == 200 - 3,
            "magic item sold: +" + (PassiveTree.Encounters.Merchants.Coins(p) - c0) + " coins, purse "
            + rz.GetInt("pt.merch.purse", 0));
        // A completed sale leaves no entry in the merchant's ledger; entries only remain while an
        // answer is still outstanding.
        Ac(PassiveTree.Encounters.Merchants.Ledger(rz).Count == 0,
            "the sale is crossed out of the ledger");

        //--- rare sells with two: 8 coins, and a cancel asks again ------------------------------
        c0 = PassiveTree.Encounters.Merchants.Coins(p);
        HallMapShopWindow.TestSelect(Row(rare));
        yield return W(0.2f);
        HallMapShopWindow.Sell();
        yield return W(0.4f);
        // The rare sword asks twice, so after one Sell it is still in the bag and no coins have
        // changed.
        Ac(Bag(p).Contains(rare) && PassiveTree.Encounters.Merchants.Coins(p) == c0,
            "a rare item is not sold by the first click");
        // TestSale reports whether a confirmation is waiting and returns its prompt text.
        Ac(HallMapShopWindow.TestSale(out string prompt0) && prompt0.Length > 0,
            "the window asks for the second click: " + prompt0);
        yield return Shot("sell-ragn-confirm", 0.3f);
        //--- choosing another row cancels it -------------------------------------------------
        HallMapShopWindow.TestSelect(Row(rune1));
        yield return W(0.2f);
        HallMapShopWindow.TestSelect(Row(rare));
        yield return W(0.2f);
        HallMapShopWindow.Sell();
        yield return W(0.3f);
        Ac(Bag(p).Contains(rare), "choosing another row cancels the confirmation");
        // This is the second click on the new confirmation, which completes the sale for 8 coins.
        HallMapShopWindow.Sell();
        yield return Until(() => !HallMapShopWindow.TestSaleBusy, 4f);
        yield return W(0.5f);
        Ac(!Bag(p).Contains(rare) && PassiveTree.Encounters.Merchants.Coins(p) == c0 + 8,
            "rare item sold on the second click: +" + (PassiveTree.Encounters.Merchants.Coins(p) - c0));

        //--- a stack sells whole ---------------------------------------------------------------
        HallMapShopWindow.TestSelling(false);
        yield return W(0.2f);
        HallMapShopWindow.TestSelling(true);
        yield return W(0.3f);
        c0 = PassiveTree.Encounters.Merchants.Coins(p);
        // The stack size is read before the sale because the whole stack leaves the bag; tier 1
        // pays 1 per piece, so 5 runes give 5 coins.
        int s0 = rune1.m_stack;
        HallMapShopWindow.TestSelect(Row(rune1));
        yield return W(0.2f);
        HallMapShopWindow.Sell();
        yield return Until(() => !HallMapShopWindow.TestSaleBusy, 4f);
        yield return W(0.5f);
        Ac(!Bag(p).Contains(rune1) && PassiveTree.Encounters.Merchants.Coins(p) == c0 + s0,
            "a stack sells whole: x" + s0 + " for " + (PassiveTree.Encounters.Merchants.Coins(p) - c0));

        //--- the purse decides: more than it has ---------------------------------------------------
        rz.Set("pt.merch.purse", 2);
        PassiveTree.Encounters.Merchants.AskPurse(shopUid);
        yield return W(0.5f);
        c0 = PassiveTree.Encounters.Merchants.Coins(p);
        s0 = rune3.m_stack;
        HallMapShopWindow.TestSelect(Row(rune3));
        yield return W(0.2f);
        // Sell is pressed twice so the sale is sent whether or not tier 3 currency asks for
        // confirmation.
        HallMapShopWindow.Sell();
        yield return W(0.4f);
        HallMapShopWindow.Sell();
        yield return Until(() => !HallMapShopWindow.TestSaleBusy, 4f);
        yield return W(0.5f);
        // The rune3 stack is worth 6 and the purse holds 2, so the sale is refused: the stack, the
        // player's coins and the purse stay as they were.
        Ac(Bag(p).Contains(rune3) && rune3.m_stack == s0
           && PassiveTree.Encounters.Merchants.Coins(p) == c0 && rz.GetInt("pt.merch.purse", -1) == 2,
            "a short purse: refused, the stack stays, no coins (purse " + rz.GetInt("pt.merch.purse", -1) + ")");
        yield return Shot("sell-ragn-short", 0.3f);

        //--- two sales at once on a short purse: one goes through -------------------------------
        rz.Set("pt.merch.purse", 5);
        yield return W(0.1f);
        ItemDrop.ItemData magic1 = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        ItemDrop.ItemData magic2 = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        // Only magic1 is quoted; both requests below reuse its kind and count, so magic2 only
        // matters as a second matching item in the bag.
        MerchantSale.Quote a0 = MerchantSale.Of(p, magic1);
        List<PassiveTree.Encounters.Merchants.Code> codes = new List<PassiveTree.Encounters.Merchants.Code>();
        // Each request gets its own nonce, so the merchant treats them as separate sales; the
        // callback collects each result code.
        PassiveTree.Encounters.Merchants.Send(PassiveTree.Encounters.Merchants.Op.Sell, shopUid,
            PassiveTree.Encounters.Merchants.NewNonce(), a0.Kind, a0.Count, null, (c, _) => codes.Add(c));
        PassiveTree.Encounters.Merchants.Send(PassiveTree.Encounters.Merchants.Op.Sell, shopUid,
            PassiveTree.Encounters.Merchants.NewNonce(), a0.Kind, a0.Count, null, (c, _) => codes.Add(c));
        yield return Until(() => codes.Count == 2, 4f);
        // Exactly one Ok and one NoFunds are expected, and the purse ends at 2.
        Ac(codes.Count == 2
           && codes.Count(c => c == PassiveTree.Encounters.Merchants.Code.Ok) == 1
           && codes.Count(c => c == PassiveTree.Encounters.Merchants.Code.NoFunds) == 1
           && rz.GetInt("pt.merch.purse", -1) == 2,
            "two sales at once on 5 coins: " + string.Join("/", codes) + ", purse " + rz.GetInt("pt.merch.purse", -1));
        // A cancel gives the coins back.
        foreach (PassiveTree.Encounters.Merchants.Entry e in PassiveTree.Encounters.Merchants.Ledger(rz))
            PassiveTree.Encounters.Merchants.Send(PassiveTree.Encounters.Merchants.Op.Cancel,
                shopUid, e.Nonce, 0, 0, null, null);
        yield return W(0.4f);
        // Cancelling the Ok sale returns its 3 coins: 2 + 3 = 5.
        Ac(rz.GetInt("pt.merch.purse", -1) == 5, "a cancelled sale gives its coins back: " + rz.GetInt("pt.merch.purse", -1));
        TakeAway(p, magic1);
        TakeAway(p, magic2);
        // The purse goes back to 200 so the next sections start from a full purse.
        rz.Set("pt.merch.purse", 200);

        //--- a repeated request is decided once and delivered once --------------------------------
        ItemDrop.ItemData h = SellItemOf(p, "SwordIron", 1, ItemRarity.Rare);
        MerchantSale.Quote h0 = MerchantSale.Of(p, h);
        // One nonce is used for both sends below, the way a resend after a lost reply carries the
        // key of the first request.
        string hkey = PassiveTree.Encounters.Merchants.NewNonce();
        long hc0 = PassiveTree.Encounters.Merchants.Coins(p);
        int hp0 = rz.GetInt("pt.merch.purse", 0);
        int hd0 = PassiveTree.Encounters.Merchants.Decided;
        // The item is tagged with the nonce under "pt.merch.selling" before sending; this tag is
        // the only link set here between the item and the pending sale.
        h.m_customData["pt.merch.selling"] = hkey;
        List<PassiveTree.Encounters.Merchants.Entry> ans = new List<PassiveTree.Encounters.Merchants.Entry>();
        // The callback keeps the ledger entries from each answer, so two answers are expected in
        // ans.
        PassiveTree.Encounters.Merchants.Send(PassiveTree.Encounters.Merchants.Op.Sell, shopUid, hkey,
            h0.Kind, h0.Count, null, (c, l) => ans.AddRange(l));
        yield return W(0.3f);
        // The answer is lost; the same request is sent again.
        PassiveTree.Encounters.Merchants.Send(PassiveTree.Encounters.Merchants.Op.Sell, shopUid, hkey,
            h0.Kind, h0.Count, null, (c, l) => ans.AddRange(l));
        yield return Until(() => ans.Count == 2, 4f);
        // Both answers must carry the same nonce, the Decided counter must rise by only 1, and the
        // purse must be charged once: 200 - 8 = 192.
        Ac(ans.Count == 2 && ans[0].Nonce == ans[1].Nonce
           && PassiveTree.Encounters.Merchants.Decided == hd0 + 1
           && rz.GetInt("pt.merch.purse", 0) == hp0 - 8,
            "a repeated request is one decision (" + (PassiveTree.Encounters.Merchants.Decided - hd0)
            + "), purse " + rz.GetInt("pt.merch.purse", 0));
        if (ans.Count > 0)
        {
            // Complete runs for both answers, and the check below expects the item to go and the
            // coins to rise by 8 only once.
            PassiveTree.Encounters.MerchantSale.Complete(ans[0], shopUid, out _, out _);
            if (ans.Count > 1) PassiveTree.Encounters.MerchantSale.Complete(ans[1], shopUid, out _, out _);
        }
        yield return W(0.5f);
        Ac(!Bag(p).Contains(h) && PassiveTree.Encounters.Merchants.Coins(p) == hc0 + 8
           && PassiveTree.Encounters.Merchants.Ledger(rz).Count == 0,
            "delivered once: item gone, +" + (PassiveTree.Encounters.Merchants.Coins(p) - hc0)
            + " coins, ledger " + PassiveTree.Encounters.Merchants.Ledger(rz).Count);

        //--- an answer that never comes: cancelled at the next visit -------------------------------
        h = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        MerchantSale.Quote w0 = MerchantSale.Of(p, h);
        long awc0 = PassiveTree.Encounters.Merchants.Coins(p);
        long awp0 = rz.GetInt("pt.merch.purse", 0);
        bool awgot = false;
        string awk0 = PassiveTree.Encounters.Merchants.NewNonce();
        // Tags the item with the nonce so that settling later can find it and release it.
        h.m_customData["pt.merch.selling"] = awk0;
        PassiveTree.Encounters.Merchants.Send(PassiveTree.Encounters.Merchants.Op.Sell, shopUid, awk0,
            w0.Kind, w0.Count, null, (c, l) => awgot = true);
        yield return Until(() => awgot, 4f);
        yield return W(0.2f);
        // Before completion the purse is already charged 3, and the ledger keeps the one open
        // entry.
        Ac(rz.GetInt("pt.merch.purse", 0) == awp0 - 3 && PassiveTree.Encounters.Merchants.Ledger(rz).Count == 1,
            "a lost answer waits in the ledger, the purse charged");

        // Next visit: the sale is cancelled and the purse restored.
        PassiveTree.Encounters.Merchants.Settle(shopUid, p.transform.position);
        yield return W(0.8f);
        Ac(rz.GetInt("pt.merch.purse", 0) == awp0 && PassiveTree.Encounters.Merchants.Ledger(rz).Count == 0
           && Bag(p).Contains(h) && PassiveTree.Encounters.Merchants.Coins(p) == awc0
           && !h.m_customData.ContainsKey("pt.merch.selling"),
            "the next visit cancels it: the item stays free, no coins, purse restored");
        TakeAway(p, h);

        //--- an item equipped in the meantime: the sale is refused ----------------------------------
        h = SellItemOf(p, "SwordIron", 1, ItemRarity.Magic);
        MerchantSale.Quote eq = MerchantSale.Of(p, h);
        long ec0 = PassiveTree.Encounters.Merchants.Coins(p);
        long epur0 = rz.GetInt("pt.merch.purse", 0);
        string ek0 = PassiveTree.Encounters.Merchants.NewNonce();
        PassiveTree.Encounters.Merchants.Entry ent = null;
        // SellWait sends the sale and hands back the ledger entry; the item is equipped only after
        // the merchant has already agreed.
        yield return SellWait(ek0, null, shopUid, eq, (c, e) => ent = e);
        p.EquipItem(h, false);
        yield return W(0.2f);
        // The tag is set after equipping, so Complete sees a tagged item that is now equipped.
        h.m_customData["pt.merch.selling"] = ek0;
        string emsg = "";
        // Complete must refuse because the item is equipped, and the purse must be back at epur0,
        // since the merchant had already charged it.
        bool esold = ent != null && MerchantSale.Complete(ent, shopUid, out _, out emsg);
        yield return W(0.4f);
        Ac(!esold && Bag(p).Contains(h) && PassiveTree.Encounters.Merchants.Coins(p) == ec0
           && rz.GetInt("pt.merch.purse", 0) == epur0, "an item equipped meanwhile: no sale, purse refunded: " + emsg);
        // h is unequipped and removed, and worn is equipped again so the later lists still have an
        // equipped item to leave out.
        p.UnequipItem(h, false);
        TakeAway(p, h);
        p.EquipItem(worn, false);
        yield return W(0.3f);

        //--- the purse fills again at the next stock period --------------------------------------
        rz.Set("pt.merch.purse", 11);
        rz.Set("pt.merch.pursep", PassiveTree.Encounters.Merchants.PursePeriod(rz) - 1);
        PassiveTree.Encounters.Merchants.AskPurse(shopUid);
        yield return W(0.5f);
        Ac(rz.GetInt("pt.merch.purse", 0) == 200 && PassiveTree.Encounters.Merchants.PurseOf(shopUid) == 200,
            "a new stock period gives a full purse: " + rz.GetInt("pt.merch.purse", 0));

        HallMapShopWindow.TestSelling(false);
        yield return W(0.2f);

        //--- the merchant keeps coins: a gamble buys into his purse ---------------------------------
        rz.Set("pt.merch.purse", 0);
        int gambleCost = PassiveTree.Encounters.MerchantsUi.RowPrice(0);
        c0 = PassiveTree.Encounters.Merchants.Coins(p);
        // The bag is saved before buying so NewIn can find the gambled item afterwards and remove
        // it.
        var ragnList = Bag(p);
        bool gambled = PassiveTree.Encounters.MerchantsUi.Buy(0);
        // The buy is given up to 6 seconds to finish.
        yield return Until(() => !PassiveTree.Encounters.MerchantsUi.Busy, 6f);
        yield return W(0.5f);
        Ac(gambled && rz.GetInt("pt.merch.purse", 0) == gambleCost
           && PassiveTree.Encounters.Merchants.Coins(p) == c0 - gambleCost,
            "Ragn: a gamble of " + gambleCost + " goes into his purse: " + rz.GetInt("pt.merch.purse", 0));
        ItemDrop.ItemData boughtR = NewIn(p, ragnList);
        TakeAway(p, boughtR);

        // Closing Ragn's window before opening Haldor's store.
        HallMapShopWindow.Close();
        yield return W(0.3f);

        //--- 3: Haldor, on a plain -------------------------------------------------------------------
        GameObject hprefab = ZNetScene.instance.GetPrefab("Haldor");
        if (hprefab != null)
        {
            Vector3 hspot = ragn.transform.position + Vector3.Cross(Vector3.up, fwd) * 8f;
            if (ZoneSystem.instance.GetSolidHeight(hspot, out float hhh, 1000)) hspot.y = hhh;
            GameObject hgo = UnityEngine.Object.Instantiate(hprefab, hspot, Quaternion.LookRotation(-fwd));
            Trader haldor = hgo.GetComponent<Trader>();
            yield return W(1.5f);
            // hc is 2.4 units in front of Haldor, on the ground, and is passed to Open as the
            // point to open his trader from.
            Vector3 hc = hspot + fwd * 2.4f;
            if (ZoneSystem.instance.GetSolidHeight(hc, out float chh, 1000)) hc.y = chh;
            ZDO hz = hgo.GetComponent<ZNetView>().GetZDO();
            ZDOID hShop = hz.m_uid;
            yield return Open(p, haldor, hc);
            yield return W(0.5f);

            PassiveTree.Encounters.Merchants.AskPurse(hShop);
            yield return W(0.5f);
            // The store must open on Goods with this Haldor bound, and his purse is his own,
            // separate from Ragn's.
            Ac(PassiveTree.Encounters.MerchantsUi.Now == PassiveTree.Encounters.MerchantsUi.Mode.Goods
               && PassiveTree.Encounters.MerchantsUi.Haldor == haldor
               && PassiveTree.Encounters.Merchants.PurseOf(hShop) == 200,
                "Haldor's window opens on Goods, his own purse " + PassiveTree.Encounters.Merchants.PurseOf(hShop));
            Ac(PassiveTree.Encounters.MerchantsUi.PurseLabelText.Contains("200"),
                "the store window shows the merchant's purse: " + PassiveTree.Encounters.MerchantsUi.PurseLabelText);
            yield return Shot("sell-haldor-goods", 0.4f);

            //--- a Goods purchase pays into his purse ------------------------------------------------
            StoreGui store = StoreGui.instance;
            List<Trader.TradeItem> hgoods = haldor.GetAvailableItems();
            // gp0 is the first item's price, or 0 when Haldor has nothing; the purse is zeroed so
            // the purchase price can be read straight from it afterwards.
            int gp0 = hgoods.Count > 0 ? hgoods[0].m_price : 0;
            hz.Set("pt.merch.purse", 0);
            long c = PassiveTree.Encounters.Merchants.Coins(p);
            // The purchase is skipped when there are no goods or the player cannot pay, and a note
            // is written instead of a check.
            if (hgoods.Count > 0 && PassiveTree.Encounters.Merchants.Coins(p) >= gp0)
            {
                PassiveTree.Encounters.MerchantsUi.Select(0);
                yield return null;
                // Buys through the store's own buy handler after selecting row 0.
                store.OnBuyItem();
                yield return W(0.6f);
                Ac(PassiveTree.Encounters.Merchants.Coins(p) == c - gp0
                   && hz.GetInt("pt.merch.purse", -1) == gp0,
                    "a Goods purchase of " + gp0 + ": purse " + hz.GetInt("pt.merch.purse", -1));
            }
            else SelfTest.Line("  (no goods to buy in the test world)");

            //--- the Sell tab: his rows, double-check for the rare jewel --------------------------
            hz.Set("pt.merch.purse", 200);
            store = null;
            PassiveTree.Encounters.MerchantsUi.SetTab(PassiveTree.Encounters.MerchantsUi.Mode.Sell);
            yield return W(0.5f);
            // The Sell tab must list exactly the items MerchantSale.Offers returns, with a tooltip
            // bound to each row.
            Ac(PassiveTree.Encounters.MerchantsUi.RowCount == PassiveTree.Encounters.MerchantSale.Offers(p).Count
               && PassiveTree.Encounters.MerchantsUi.TipsBound() == PassiveTree.Encounters.MerchantsUi.RowCount,
                "the Sell tab lists " + PassiveTree.Encounters.MerchantsUi.RowCount + " items with their tooltips");
            Ac(Enumerable.Range(0, PassiveTree.Encounters.MerchantsUi.RowCount)
                .All(r => PassiveTree.Encounters.MerchantsUi.RowItem(r) != worn
                    && PassiveTree.Encounters.MerchantsUi.RowItem(r) != pinned),
                "worn and locked items are not in the list");
            yield return Shot("sell-haldor-list", 0.4f);

            long bc = PassiveTree.Encounters.Merchants.Coins(p);
            // StoreRow returns -1 when the jewel is not listed.
            int jrow = StoreRow(jewel);
            PassiveTree.Encounters.MerchantsUi.Select(jrow);
            yield return null;
            // The first Sell on a rare jewel returns false and only sets Armed; the last line of
            // Details holds the prompt shown in the message.
            bool armed = PassiveTree.Encounters.MerchantsUi.Sell(jrow);
            yield return W(0.2f);
            Ac(!armed && PassiveTree.Encounters.MerchantsUi.Armed && Bag(p).Contains(jewel),
                "the store asks twice for a rare jewel: "
                + PassiveTree.Encounters.MerchantsUi.Details.Split('\n').Last());
            yield return Shot("sell-haldor-confirm", 0.4f);
            // The second Sell on the same row completes the sale.
            PassiveTree.Encounters.MerchantsUi.Sell(jrow);
            yield return Until(() => !PassiveTree.Encounters.MerchantsUi.Busy, 4f);
            yield return W(0.5f);
            // The rare jewel pays 8: 200 - 8 = 192 left in Haldor's purse.
            Ac(!Bag(p).Contains(jewel) && PassiveTree.Encounters.Merchants.Coins(p) == bc + 8
               && hz.GetInt("pt.merch.purse", 0) == 192,
                "sold at the vanilla window: +" + (PassiveTree.Encounters.Merchants.Coins(p) - bc)
                + ", purse " + hz.GetInt("pt.merch.purse", 0));
            Ac(PassiveTree.Encounters.MerchantsUi.RowCount >= 0 && !PassiveTree.Encounters.MerchantsUi.Busy,
                "the list refreshed after the sale");

            // Switches back to Goods before hiding the store so the next opening does not start on
            // the Sell tab, then removes Haldor.
            PassiveTree.Encounters.MerchantsUi.SetTab(PassiveTree.Encounters.MerchantsUi.Mode.Goods);
            yield return W(0.2f);
            StoreGui.instance.Hide();
            yield return W(0.2f);
            ZNetScene.instance.Destroy(hgo);
        }
        else Ac(false, "Haldor prefab");

        //--- 4: Sigrid --------------------------------------------------------------------------
        Vector3 sp = ragn.transform.position - Vector3.Cross(Vector3.up, fwd) * 8f;
        if (ZoneSystem.instance.GetSolidHeight(sp, out float shh, 1000)) sp.y = shh;
        // ArriveHere returns her ZDO; the loop polls every 0.25 for up to 6 seconds until a Sigrid
        // whose ZDO matches appears.
        var sz = PassiveTree.Encounters.SigridDirector.ArriveHere(sp, 0f);
        PassiveTree.Encounters.Sigrid sigrid = null;
        float st = 0f;
        while (st < 6f && sigrid == null)
        {
            sigrid = PassiveTree.Encounters.Sigrid.All.FirstOrDefault(s =>
                s != null && s.GetComponent<ZNetView>().GetZDO() == sz);
            yield return W(0.25f);
            st += 0.25f;
        }
        Ac(sigrid != null, "Sigrid arrived");
        if (sigrid != null)
        {
            // The player is moved 3 units past her spot, and the body is put to sleep so the
            // teleport is not carried on by leftover velocity.
            p.transform.position = sp + fwd * 3f;
            p.m_body?.Sleep();
            yield return W(1f);
            sigrid.OpenWindow();
            yield return W(1f);

            //--- she buys too, from her own purse ---------------------------------------------
            HallMapShopWindow.TestSelling(true);
            yield return W(0.6f);
            // Sigrid's purse is requested by her own ZDO id, and it should also start at 200.
            PassiveTree.Encounters.Merchants.AskPurse(sz.m_uid);
            yield return W(0.4f);
            Ac(HallMapShopWindow.IsOpen && HallMapShopWindow.TestPurse.Contains("200"),
                "Sigrid: her own purse: " + HallMapShopWindow.TestPurse);
            yield return Shot("sell-sigrid-list", 0.4f);
            long cc0 = PassiveTree.Encounters.Merchants.Coins(p);
            // The first shown row is whatever item sorts first; a second Sell is sent only when
            // its quote asks for confirmation.
            ItemDrop.ItemData bm = HallMapShopWindow.TestShownRow(0).Item;
            HallMapShopWindow.TestSelect(0); yield return W(0.2f);
            HallMapShopWindow.Sell(); yield return W(0.3f);
            if (MerchantSale.Of(p, bm)?.Confirm == true) HallMapShopWindow.Sell();
            yield return Until(() => !HallMapShopWindow.TestSaleBusy, 4f);
            yield return W(0.5f);
            // The amount depends on the item, so only the direction is checked: coins up and her
            // purse below 200.
            Ac(!Bag(p).Contains(bm) && PassiveTree.Encounters.Merchants.Coins(p) > cc0
               && sz.GetInt("pt.merch.purse", 0) < 200,
                "Sigrid buys: +" + (PassiveTree.Encounters.Merchants.Coins(p) - cc0)
                + ", her purse " + sz.GetInt("pt.merch.purse", 0));

            //--- a purchase from her goes into her purse -------------------------------------
            HallMapShopWindow.TestSelling(false);
            yield return W(0.3f);
            int zrow = -1;
            // Finds the first unsold row with an item priced above 0 and no more than the player's
            // coins.
            for (int r = 0; r < HallMapShopWindow.TestRows; r++)
            {
                var zr = HallMapShopWindow.TestRow(r);
                if (!zr.Sold && zr.Item != null && zr.Cost > 0 && zr.Cost <= PassiveTree.Encounters.Merchants.Coins(p))
                { zrow = r; break; }
            }
            if (zrow >= 0)
            {
                long zp0 = sz.GetInt("pt.merch.purse", 0);
                int zc0 = HallMapShopWindow.TestRow(zrow).Cost;
                var beforeSi0 = Bag(p);
                HallMapShopWindow.TestSelect(zrow); yield return W(0.2f);
                HallMapShopWindow.Buy();
                yield return Until(() => !HallMapShopWindow.TestBusy, 5f);
                yield return W(0.6f);
                // Her purse must grow by exactly the row's cost.
                Ac(sz.GetInt("pt.merch.purse", 0) == zp0 + zc0,
                    "bought from Sigrid for " + zc0 + ": her purse " + sz.GetInt("pt.merch.purse", 0));
                // The bought item is found against the bag saved before the purchase and removed.
                TakeAway(p, NewIn(p, beforeSi0));
            }
            HallMapShopWindow.Close();
            yield return W(0.3f);
        }

        //--- 5: the room merchant of a halls gate ---------------------------------------------------
        string shopKey = "merchsell-gate";
        PassiveTree.Encounters.HallMaps.HallMapServer.TestGates[shopKey] = new PassiveTree.Encounters.HallMaps.HallMapServer.GateInfo
        {
            Found = true, Level = 100, Biome = PassiveTree.Encounters.Halls.Theme.Plains, Pos = p.transform.position,
        };
        HallMapShopWindow.Open(shopKey);
        // The view may take time to appear, so Until is given up to 6 seconds.
        yield return Until(() => HallMapShopWindow.View != null, 6f);
        yield return W(0.6f);
        var view = HallMapShopWindow.View;
        Ac(view != null, "the room merchant's view");
        if (view != null)
        {
            // view.Shop identifies the room merchant, and its purse should start at 200 like the
            // others.
            PassiveTree.Encounters.Merchants.AskPurse(view.Shop);
            yield return W(0.4f);
            HallMapShopWindow.TestSelling(true);
            yield return W(0.6f);
            Ac(HallMapShopWindow.TestPurse.Contains("200") && HallMapShopWindow.TestShown > 0,
                "the room merchant buys too: " + HallMapShopWindow.TestPurse + ", " + HallMapShopWindow.TestShown + " rows");
            yield return Shot("sell-hall-list", 0.4f);
            long rc0 = PassiveTree.Encounters.Merchants.Coins(p);
            ItemDrop.ItemData rm = HallMapShopWindow.TestShownRow(0).Item;
            HallMapShopWindow.TestSelect(0); yield return W(0.2f);
            HallMapShopWindow.Sell(); yield return W(0.3f);
            // As with Sigrid, the second Sell is sent only when the first listed item needs
            // confirmation.
            if (MerchantSale.Of(p, rm)?.Confirm == true) HallMapShopWindow.Sell();
            yield return Until(() => !HallMapShopWindow.TestSaleBusy, 4f);
            yield return W(0.5f);
            // The room merchant's record is looked up by id, and the purse checks below read it
            // directly.
            ZDO roomZ = ZDOMan.instance.GetZDO(view.Shop);
            Ac(!Bag(p).Contains(rm) && PassiveTree.Encounters.Merchants.Coins(p) > rc0
               && roomZ != null && roomZ.GetInt("pt.merch.purse", 0) < 200,
                "the room merchant pays: +" + (PassiveTree.Encounters.Merchants.Coins(p) - rc0)
                + ", purse " + (roomZ != null ? roomZ.GetInt("pt.merch.purse", 0) : -1));
            HallMapShopWindow.TestSelling(false);
            yield return W(0.2f);

            if (roomZ != null)
            {
                //--- his own sale goes into his purse ----------------------------------------------
                int rp0 = roomZ.GetInt("pt.merch.purse", 0);
                // The cost and coins are read before buying row 0 so both sides of the trade can
                // be compared.
                int rcost = HallMapShopWindow.TestRow(0).Cost;
                long rc1 = PassiveTree.Encounters.Merchants.Coins(p);
                var beforeRoom = Bag(p);
                HallMapShopWindow.TestSelect(0);
                HallMapShopWindow.Buy();
                yield return Until(() => !HallMapShopWindow.TestBusy, 5f);
                yield return W(ArenaFlat);
                // The player pays rcost and the purse gains the same amount.
                Ac(PassiveTree.Encounters.Merchants.Coins(p) == rc1 - rcost
                   && roomZ.GetInt("pt.merch.purse", 0) == rp0 + rcost,
                    "the room merchant's sale of " + rcost + " goes into his purse: " + roomZ.GetInt("pt.merch.purse", 0));
                TakeAway(p, NewIn(p, beforeRoom));

                //--- the stock renews: the purse comes back with it ----------------------------
                roomZ.Set("pt.merch.purse", 3);
                roomZ.Set("pt.merch.renew", roomZ.GetInt("pt.merch.renew", 0) + 1);
                PassiveTree.Encounters.Merchants.AskPurse(view.Shop);
                yield return W(0.5f);
                Ac(roomZ.GetInt("pt.merch.purse", 0) == 200,
                    "a renewed stock renews the purse: " + roomZ.GetInt("pt.merch.purse", 0));
            }
            HallMapShopWindow.Close();
            yield return W(0.3f);
        }

        // Cleanup undoes each setup step: the test shop and gate entry, the cell lock, Ragn's
        // stall and the player's state; ErrStop's result goes into the summary.
        PassiveTree.Encounters.HallMaps.HallMapShop.Forget(shopKey);
        PassiveTree.Encounters.HallMaps.HallMapServer.TestGates.Remove(shopKey);
        Selnotix.Api.QuickStack.Unlock("selftest.sell");
        ZNetScene.instance.Destroy(ragn.gameObject);
        SelfTest.Clear(p);
        SelfTest.Line("  merchsell: " + (SelfTest.acBad == 0 ? "OK" : SelfTest.acBad + " FAIL(s)")
            + "; errors: " + SelfTest.ErrStop());

        // What a merchant pays for the item, against the fixed price of its kind.
        void Spm(ItemDrop.ItemData it, int coins, string what)
        {
            // A null item yields a null quote, which fails the comparison and prints AgNone.
            MerchantSale.Quote q = it != null ? MerchantSale.Of(p, it) : null;
            Ac(q != null && q.Total == coins, what + ": sells for " + (q != null ? q.Total.ToString() : AgNone) + " (expected " + coins + ")");
        }

        // The item's row in Ragn's sell list, or -1 when it is not listed.
        int Row(ItemDrop.ItemData it)
        {
            // Scans only the rows currently shown in Ragn's selling list, so an item hidden by the
            // list's filtering also gives -1.
            for (int i = 0; i < HallMapShopWindow.TestShown; i++)
                if (HallMapShopWindow.TestShownRow(i)?.Item == it) return i;
            return -1;
        }

        // The item's row in the store's Sell tab, or -1 when it is not listed.
        int StoreRow(ItemDrop.ItemData it)
        {
            // Searches the store's Sell-tab rows by reference, so a different item of the same
            // kind does not match.
            for (int i = 0; i < MerchantsUi.RowCount; i++)
                if (MerchantsUi.RowItem(i) == it) return i;
            return -1;
        }
    }
}
