/*
 * A coroutine self-test that walks a travelling merchant through its whole purchase protocol and
 * records each check through Ac, which counts failures in acBad. It spawns a gambling stall near
 * the player and checks its level, map discovery, hover text and window. It buys one item per
 * category, then uses Merchants.Send with chosen nonces to force repeated, duplicate and
 * unanswered requests and a full bag, reading the results from the stall's ZDO ledger and the
 * player's pending list. A Haldor instance then has its finds state wiped from its ZDO so it rolls
 * fresh finds, which are bought, contested, cancelled and refreshed by moving network time
 * forward. Known materials, the discovery tunable, network time and both spawned objects are
 * restored or destroyed before the summary line prints.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;
using Object = UnityEngine.Object;

#pragma warning disable CS0618

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator MerchantsStep(Player p)
        {
            // Resetting the failure count and starting error capture here means the summary at the
            // end reports only what happened during this step.
            ErrStart(); acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            // The known-material set is copied before every recipe resource is marked known, and
            // the copy is restored at the end of the step.
            var had = new HashSet<string>(p.m_knownMaterial);
            foreach (var r in ObjectDB.instance.m_recipes)
                if (r?.m_resources != null)
                    foreach (var q in r.m_resources)
                        if (q?.m_resItem != null) p.m_knownMaterial.Add(q.m_resItem.m_itemData.m_shared.m_name);
            // Three stacks of 999 coins, 2997 in total, pay for every purchase below; charges are
            // always measured as differences of Merchants.Coins.
            for (var k = 0; k < 3; k++) p.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "", false, false);

            NoMobs(p.transform.position);
            var fw = Fw(p);
            var gc = GameCamera.instance;
            // A 300 m discovery radius lets the map-discovery check below pass at this short
            // range; passing null at the end resets it.
            Tunables.TestSet("ragn.discover", 300f);
            var at = p.transform.position + fw * 5f;
            // When solid ground is found within 1000 the point snaps to it; otherwise it keeps the
            // player's height.
            if (ZoneSystem.instance.GetSolidHeight(at, out var sh, 1000)) at.y = sh;
            // The stall is turned by the yaw of -fw, so it faces back toward the player.
            RagnStall ragn = RagnStall.SpawnAt(at, Quaternion.LookRotation(-fw).eulerAngles.y);
            Ac(ragn != null, "Ragn's stall placed");
            NoMobs(at);
            // Without a stall nothing after this can run, so the step cleans up and ends; the
            // failed check is already counted.
            if (ragn == null)
            {
                Tunables.TestSet("ragn.discover", null);
                p.m_knownMaterial.Clear();
                foreach (string m in had) p.m_knownMaterial.Add(m);
                Clear(p);
                Line($"  merchants: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
                yield break;
            }
            yield return W(2f);

            // The stall's level must equal Encounter.LevelAt for its own position and be above
            // zero.
            int wantLevel = Encounter.LevelAt(ragn.transform.position);
            Ac(ragn.Level == wantLevel && ragn.Level > 0, $"Ragn's level {ragn.Level} = his place's level {wantLevel}, {ragn.transform.childCount} parts");
            // Arrival reveals the stall on the map, checked through Pins directly.
            var seen = AccessTools.Field(typeof(Pins), "seen")?.GetValue(null) as System.Collections.IDictionary;
            Ac(seen != null && seen.Contains(ragn.Id), "the stall is discovered on the map within 300 m (Gambler mark)");

            // A 5 m camera distance with the player on the counter, looking at the stall, frames
            // the screenshots.
            if (gc != null) gc.m_distance = 5f;
            p.transform.position = ragn.Counter + Vector3.up * 0.2f;
            p.SetLookDir((ragn.transform.position + Vector3.up - p.transform.position).normalized);
            yield return W(1f);
            yield return Shot("ragn-stall", ArenaBumpsMax);

            string hover = ragn.Trader.GetHoverText();
            Ac(hover.Contains(RagnStall.Name) && hover.Contains(ragn.Level.ToString()), $"hover: name and level: {hover.Replace("\n", " | ")}");

            Vector3 spot = ragn.Counter;
            yield return Open(p, ragn.Trader, spot);
            yield return W(0.4f);
            Ac(MerchantsUi.Now == MerchantsUi.Mode.Gamble && MerchantsUi.RowCount > 0, $"gamble window: {MerchantsUi.RowCount} categories");
            // The first row's tooltip must show a percentage and the stall level before anything
            // is paid.
            Ac(MerchantsUi.RowTip(0).Contains("%") && MerchantsUi.RowTip(0).Contains(ragn.Level.ToString()),
                "the tooltip shows level and odds before paying");
            // One window for both kinds — the shop underneath, renew off with nothing to renew.
            Ac(HallMapShopWindow.IsOpen && HallMapShopWindow.TestRows == MerchantsUi.RowCount, "Ragn sells in the shop window");
            Ac(HallMapShopWindow.Source.RenewTarget == null, "Ragn has no stock for the rune");
            yield return Shot("ragn-window", ArenaBumpsMax);

            // Category by category: a fresh roll at this level, in range.
            int cats = MerchantsUi.RowCount;
            // rz is the stall's ZDO, where the ledger of undelivered decisions is read after the
            // loop and in the lost-answer case.
            ZDO rz = ragn.GetComponent<ZNetView>().GetZDO();
            for (int i = 0; i < cats; i++)
            {
                Merchants.Cat cat = MerchantsUi.RowCat(i);
                int price = MerchantsUi.RowPrice(i);
                yield return Open(p, ragn.Trader, spot);
                int beforeCoins = Merchants.Coins(p);
                // NewIn compares the bag against this snapshot to find the one item the purchase
                // added.
                List<ItemDrop.ItemData> before = Bag(p);
                MerchantsUi.Select(i);
                yield return null;
                if (i == 0) yield return Shot("ragn-selected", .2f); // one Details line
                // Buy reports whether a request went out; Until waits up to 6 s for Busy to clear
                // before the result is read.
                bool asked = MerchantsUi.Buy(i);
                yield return Until(() => !MerchantsUi.Busy, 6f);
                yield return W(.4f);
                ItemDrop.ItemData pick = NewIn(p, before);
                bool fits = pick != null && Merchants.Fits(cat, pick.m_dropPrefab);
                int lvl = pick != null ? LevelOfItem(pick) : -1;
                // The charge is the coin difference: 1000 before and 850 after gives 150, which
                // must equal the row price.
                int got = beforeCoins - Merchants.Coins(p);
                Ac(asked && fits, $"{cat}: got {(pick == null ? "nothing" : $"{pick.m_dropPrefab.name} {Rarity.Of(pick)}")}");
                Ac(got == price, $"{cat}: charged {got} once (price {price})");
                Ac(pick == null || lvl == ragn.Level, $"{cat}: item level {lvl} = stall level {ragn.Level}");
                // Resale value is m_value times m_stack: value 20 in a stack of 5 gives 100, which
                // must be below the price.
                Ac(pick == null || pick.m_shared.m_value * pick.m_stack < price, $"{cat}: resale {(pick != null ? pick.m_shared.m_value * pick.m_stack : 0)} < price {price}");
                if (i == 0) yield return Shot("ragn-bought", .2f);
                // Removing each bought item keeps the next pass's bag comparison clean and frees
                // the slot again.
                TakeAway(p, pick);
            }
            yield return W(.5f);
            // Once every purchase is delivered, the stall's ledger must be empty.
            Ac(Merchants.Ledger(rz).Count == 0, $"every purchase crossed out of the ledger ({Merchants.Ledger(rz).Count} left)");

            // Double-click: one press, one item.
            yield return Open(p, ragn.Trader, spot);
            int coinsBefore = Merchants.Coins(p);
            List<ItemDrop.ItemData> before2 = Bag(p);
            int priceAt = MerchantsUi.RowPrice(0);
            // Two presses with no yield between them: the first must send, the second must be
            // refused while the first is in flight.
            bool asked1 = MerchantsUi.Buy(0);
            bool asked2 = MerchantsUi.Buy(0);
            yield return Until(() => !MerchantsUi.Busy, 6f);
            yield return W(.4f);
            // New items are found by reference against the earlier bag list, so exactly one must
            // appear.
            List<ItemDrop.ItemData> gave = Bag(p).Where(i => !before2.Contains(i)).ToList();
            Ac(asked1 && !asked2 && gave.Count == 1 && coinsBefore - Merchants.Coins(p) == priceAt,
                $"double click: second refused ({asked1}/{asked2}), {gave.Count} item, charged {coinsBefore - Merchants.Coins(p)} (price {priceAt})");
            foreach (ItemDrop.ItemData i in gave) TakeAway(p, i);

            // The answer repeated: the same envelope is recognised, decided once.
            string nonce = Merchants.NewNonce();
            // Both Sends below reuse one nonce, so the second is a repeat of the first: Decided
            // must rise by one and both answers must carry the same Seed.
            int decided = Merchants.Decided;
            List<Merchants.Entry> gave2 = new List<Merchants.Entry>();
            int coinsAt = Merchants.Coins(p);
            List<ItemDrop.ItemData> before3 = Bag(p);
            // Arguments are the operation, the stall id, the nonce, the category as an int, a slot
            // of 0, null, and a callback that receives a code and the decided entries.
            Merchants.Send(Merchants.Op.Gamble, ragn.Zid, nonce, (int)MerchantsUi.RowCat(0), 0, null, (cd, l) => gave2.Add(l[0]));
            yield return W(.5f);
            Merchants.Send(Merchants.Op.Gamble, ragn.Zid, nonce, (int)MerchantsUi.RowCat(0), 0, null, (cd, l) => gave2.Add(l[0]));
            yield return Until(() => gave2.Count == 2, 4f);
            Ac(gave2.Count == 2 && gave2[0].Seed == gave2[1].Seed && Merchants.Decided == decided + 1,
                $"repeated request: same seed ({(gave2.Count == 2 ? gave2[0].Seed + "/" + gave2[1].Seed : "-")}), decided once ({Merchants.Decided - decided})");
            // Both answers are delivered, yet only one item may arrive and only one price may be
            // taken.
            foreach (Merchants.Entry e in gave2) Merchants.Deliver(e, ragn.Zid, ragn.transform.position);
            yield return W(.5f);
            List<ItemDrop.ItemData> gz = Bag(p).Where(i => !before3.Contains(i)).ToList();
            Ac(gz.Count == 1 && coinsAt - Merchants.Coins(p) == gave2[0].Price,
                $"delivered once: {gz.Count} item, charged {coinsAt - Merchants.Coins(p)}");
            foreach (ItemDrop.ItemData i in gz) TakeAway(p, i);

            // A full bag: refused before asking; a purchase paid with a full bag waits for room.
            List<ItemDrop.ItemData> filler = new List<ItemDrop.ItemData>();
            // Clubs fill the bag until no slot is empty, at most 64 of them, and the loop stops
            // early if AddItem returns null.
            for (int k = 0; k < 64 && p.GetInventory().HaveEmptySlot(); k++)
            {
                ItemDrop.ItemData club = p.GetInventory().AddItem("Club", 1, 1, 0, 0L, "", false, false);
                if (club == null) break;
                filler.Add(club);
            }
            int coinsFull = Merchants.Coins(p);
            // With the bag full, Buy must refuse before sending anything, leaving coins unchanged.
            bool refused = MerchantsUi.Buy(0);
            yield return W(.6f);
            Ac(!p.GetInventory().HaveEmptySlot() && !refused && Merchants.Coins(p) == coinsFull,
                $"full bag: purchase refused before asking ({refused}), coins kept");
            yield return Shot("ragn-full", .2f);
            List<Merchants.Entry> full = new List<Merchants.Entry>();
            // Sending directly bypasses the UI refusal, so a decision is made and delivered while
            // the bag is full.
            Merchants.Send(Merchants.Op.Gamble, ragn.Zid, Merchants.NewNonce(), (int)MerchantsUi.RowCat(0), 0, null, (cd, l) => full.AddRange(l));
            yield return Until(() => full.Count > 0, 4f);
            if (full.Count > 0) Merchants.Deliver(full[0], ragn.Zid, ragn.transform.position);
            // Such a delivery must wait in Pending while still charging the price; with no answer
            // the expected charge is -1, which fails the check.
            Ac(Merchants.Pending(p).Count == 1 && coinsFull - Merchants.Coins(p) == (full.Count > 0 ? full[0].Price : -1),
                $"paid with a full bag: {Merchants.Pending(p).Count} pending, charged {coinsFull - Merchants.Coins(p)}");
            List<ItemDrop.ItemData> beforeRoom = Bag(p);
            // Removing the last club frees exactly one slot, so GivePending must hand over the one
            // waiting purchase.
            TakeAway(p, filler[filler.Count - 1]);
            filler.RemoveAt(filler.Count - 1);
            int given = Merchants.GivePending(p);
            ItemDrop.ItemData pending = NewIn(p, beforeRoom);
            Ac(given == 1 && pending != null && Merchants.Pending(p).Count == 0,
                $"room made: the pending purchase is given ({pending?.m_dropPrefab?.name})");
            TakeAway(p, pending);
            foreach (ItemDrop.ItemData i in filler) TakeAway(p, i);

            // The lost answer: the envelope waits, no item appears, nothing is paid. The next
            // visit asks again and completes.
            coinsBefore = Merchants.Coins(p);
            before2 = Bag(p);
            bool answered = false;
            // The callback only sets a flag and nothing is delivered, which imitates an answer
            // lost on the way: the decision stays in the ledger, no item appears and nothing is
            // charged.
            Merchants.Send(Merchants.Op.Gamble, ragn.Zid, Merchants.NewNonce(), (int)MerchantsUi.RowCat(0), 0, null, (cd, l) => answered = true);
            yield return Until(() => answered, 4f);
            yield return W(ArenaBumpsMax);
            Ac(Merchants.Ledger(rz).Count == 1 && NewIn(p, before2) == null && Merchants.Coins(p) == coinsBefore, "lost answer: the decision waits in the ledger, nothing paid yet");
            // Closing and reopening the trader is the "next visit" that must finish the waiting
            // ledger entry, charge for it and empty the ledger.
            HallMapShopWindow.Close();
            yield return W(ArenaBumpsMax);
            yield return Open(p, ragn.Trader, spot);
            yield return W(.6f);
            ItemDrop.ItemData catchUp = NewIn(p, before2);
            Ac(catchUp != null && coinsBefore - Merchants.Coins(p) > 0 && Merchants.Ledger(rz).Count == 0,
                $"next visit: completed ({catchUp?.m_dropPrefab?.name}), ledger {Merchants.Ledger(rz).Count}");
            TakeAway(p, catchUp);
            before2 = null;
            StoreGui.instance.Hide();
            yield return W(ArenaBumpsMax);

            // ------------------- Finds -------------------
            GameObject hpf = ZNetScene.instance.GetPrefab("Haldor");
            Ac(hpf != null, "Haldor prefab");
            if (hpf != null)
            {
                // Crossing up with fw gives a horizontal direction at right angles to fw, so
                // Haldor stands 8 m to the side of the stall.
                Vector3 fpos = ragn.transform.position + Vector3.Cross(Vector3.up, fw) * 8f;
                if (ZoneSystem.instance.GetSolidHeight(fpos, out float fsh, 1000)) fpos.y = fsh;
                GameObject fgo = Object.Instantiate(hpf, fpos, Quaternion.LookRotation(-fw));
                Trader hz = fgo.GetComponent<Trader>();
                yield return W(1.5f);
                // The standing spot for opening Haldor is 2.4 m along fw from him, snapped to the
                // ground.
                Vector3 fspot = fpos + fw * 2.4f;
                if (ZoneSystem.instance.GetSolidHeight(fspot, out float fsh2, 1000)) fspot.y = fsh2;
                yield return Open(p, hz, fspot);
                Ac(MerchantsUi.Now == MerchantsUi.Mode.Goods && MerchantsUi.Haldor == hz, "Haldor opens on his own Goods");
                yield return Shot("haldor-goods", .2f);

                // A clean room: a period that rolls before testing, nothing offered, nothing sold.
                ZDO fz = fgo.GetComponent<ZNetView>().GetZDO();
                // A period of -1 with empty items and sold strings wipes Haldor's finds state, and
                // ForgetOffer drops the cached offer, so opening the Finds tab must roll a fresh
                // offer.
                fz.Set("pt.finds.period", -1);
                fz.Set("pt.finds.items", "");
                fz.Set("pt.finds.sold", "");
                Finds.ForgetOffer();
                MerchantsUi.SetTab(MerchantsUi.Mode.Finds);
                // The wait ends when rows appear or the window closes; if it closed, Haldor is
                // reopened and the tab chosen again.
                yield return Until(() => MerchantsUi.RowCount > 0 || !StoreGui.IsVisible(), 8f);
                yield return W(.6f);
                if (!StoreGui.IsVisible())
                {
                    yield return Open(p, hz, fspot);
                    MerchantsUi.SetTab(MerchantsUi.Mode.Finds);
                    yield return Until(() => MerchantsUi.RowCount > 0, 8f);
                }

                fz = fgo.GetComponent<ZNetView>().GetZDO();
                int fc = MerchantsUi.RowCount;
                int period = fz.GetInt("pt.finds.period", -1);
                // A fresh offer must hold six to eight finds.
                Ac(fc >= 6 && fc <= 8, $"Finds: {fc} items (6-8), period {period}, level {fz.GetInt("pt.finds.lvl", 0)} (place {Encounter.LevelAt(fpos)})");
                // The network time is saved so it can be moved forward for the refresh check and
                // put back afterwards.
                double timeBefore = ZNet.instance.GetTimeSeconds();
                // With fewer than two finds the concurrency checks have no second row to contest,
                // so only the window's details are logged.
                if (fc < 2)
                {
                    Line("  ! too few finds to go on: " + MerchantsUi.Details.Replace("\n", " | "));
                }
                else
                {
                    Ac(MerchantsUi.TipsBound() == fc, $"Finds: {MerchantsUi.TipsBound()} of {fc} rows show the PoV tooltip of their item");
                    int magic = 0;
                    for (int j = 0; j < fc; j++)
                        if (Rarity.Of(MerchantsUi.RowItem(j)) >= ItemRarity.Magic) magic++;
                    Ac(magic == fc, $"Finds: all {fc} are magic or better");
                    // The price of an ordinary roll of the first row's category, at the finds'
                    // level (default 1), must be lower than the find's own price.
                    int roll = Merchants.Price(MerchantsUi.RowCat(0), fz.GetInt("pt.finds.lvl", 1));
                    Ac(MerchantsUi.RowPrice(0) > roll, $"a find costs more than a roll of its kind ({MerchantsUi.RowPrice(0)} > {roll})");

                    // Show it first, then the row's own tooltip does the hovering.
                    MerchantsUi.Select(0);
                    yield return null;
                    yield return Shot("finds-window", ArenaBumpsMax);
                    // The first row object is read from StoreGui's private m_itemList so that its
                    // UITooltip can be hovered for a screenshot.
                    GameObject row = ((List<GameObject>)AccessTools.Field(typeof(StoreGui), "m_itemList").GetValue(StoreGui.instance))[0];
                    UITooltip tip = row.GetComponent<UITooltip>();
                    if (tip != null)
                    {
                        tip.OnHoverStart(row);
                        yield return W(.6f);
                        yield return Shot("finds-tooltip", .2f);
                        UITooltip.HideTooltip();
                    }
                    // The first unlocked row is chosen; if every row is locked, FirstOrDefault
                    // falls back to row 0.
                    int firstC = Enumerable.Range(0, fc).FirstOrDefault(i => !MerchantsUi.RowLocked(i));
                    ItemDrop.ItemData first = MerchantsUi.RowItem(firstC);
                    // The slot is the find's place in the offer, kept separate from the row index
                    // because rows shrink as finds sell.
                    int firstS = MerchantsUi.RowSlot(firstC);
                    int firstP = MerchantsUi.RowPrice(firstC);
                    // The envelope Guid, or empty when there is none, ties the bought item to the
                    // exact copy that was shown.
                    string id = GearEnvelope.Of(first)?.Guid ?? "";
                    int coins0 = Merchants.Coins(p);
                    List<ItemDrop.ItemData> before4 = Bag(p);
                    bool asked = MerchantsUi.Buy(firstC);
                    yield return Until(() => !MerchantsUi.Busy, 6f);
                    yield return W(.6f);
                    ItemDrop.ItemData got = NewIn(p, before4);
                    Ac(asked && got != null && (GearEnvelope.Of(got)?.Guid ?? "") == id && got.m_dropPrefab == first.m_dropPrefab,
                        $"bought the shown copy: {got?.m_dropPrefab?.name} (same item id {id.Length > 0 && (GearEnvelope.Of(got)?.Guid ?? "") == id})");
                    Ac(coins0 - Merchants.Coins(p) == firstP, $"charged {coins0 - Merchants.Coins(p)} once (price {firstP})");
                    // The sale must apply to everyone: one row fewer, and the Sold entry for the
                    // bought slot must be non-empty.
                    Ac(MerchantsUi.RowCount == fc - 1 && Finds.Sold(fz, Finds.Items(fz).Count)[firstS].Length > 0,
                        $"gone for everyone: {MerchantsUi.RowCount} rows left, place {firstS} sold");
                    yield return Shot("finds-bought", .2f);

                    // A second buyer of the same find is refused.
                    Merchants.Code second = Merchants.Code.Ok;
                    bool back = false;
                    // A Find request for the already-sold slot, in the same period, must come back
                    // as Gone.
                    Merchants.Send(Merchants.Op.Find, fz.m_uid, Merchants.NewNonce(), period, firstS, null, (c, l) => { second = c; back = true; });
                    yield return Until(() => back, 4f);
                    Ac(second == Merchants.Code.Gone, $"a second buyer of the same find is refused ({second})");

                    // Two buyers at once, one find: the loser finds it gone.
                    int other = MerchantsUi.RowSlot(0) == firstS ? MerchantsUi.RowSlot(1) : MerchantsUi.RowSlot(0);
                    List<Merchants.Code> codes = new List<Merchants.Code>();
                    List<Merchants.Entry> won = new List<Merchants.Entry>();
                    string n1 = Merchants.NewNonce(), n2 = Merchants.NewNonce();
                    // Two requests with different nonces for the same slot are sent with no yield
                    // between them; exactly one must win Ok and the other get Gone.
                    Merchants.Send(Merchants.Op.Find, fz.m_uid, n1, period, other, null, (c, l) => { codes.Add(c); if (l.Count > 0) won.Add(l[0]); });
                    Merchants.Send(Merchants.Op.Find, fz.m_uid, n2, period, other, null, (c, l) => { codes.Add(c); if (l.Count > 0) won.Add(l[0]); });
                    yield return Until(() => codes.Count == 2, 4f);
                    Ac(codes.Count(c => c == Merchants.Code.Ok) == 1 && codes.Count(c => c == Merchants.Code.Gone) == 1,
                        "two buyers at once: " + string.Join("/", codes));

                    // A cancellation frees the place: the goods come back.
                    if (won.Count > 0)
                    {
                        bool done = false;
                        // Cancelling with the winner's nonce must free its slot, so the row count
                        // returns to one fewer than the offer, because only the first purchase
                        // stays sold.
                        Merchants.Send(Merchants.Op.Cancel, fz.m_uid, won[0].Nonce, 0, 0, null, (c, l) => done = true);
                        yield return Until(() => done, 4f);
                    }
                    yield return W(.8f);
                    Ac(Finds.Sold(fz, Finds.Items(fz).Count)[other].Length == 0 && MerchantsUi.RowCount == fc - 1,
                        $"a cancelled purchase frees the place ({MerchantsUi.RowCount} rows)");
                    TakeAway(p, got);

                    // The period runs out: a new offer, nothing sold.
                    string itemsBefore = fz.GetString("pt.finds.items", "");
                    double day = EnvMan.instance.m_dayLengthSec;
                    // Time jumps ahead by finds.days days from the saved time: with a 1800 s day
                    // and two days that is 3600 s.
                    ZNet.instance.SetNetTime(timeBefore + day * Tunables.Of("finds.days"));
                    yield return Until(() => fz.GetInt("pt.finds.period", -1) > period, 10f);
                    yield return W(.8f);
                    // The period must advance by exactly one, with six to eight new rows and a
                    // changed items string.
                    Ac(fz.GetInt("pt.finds.period", -1) == period + 1 && MerchantsUi.RowCount >= 6 && MerchantsUi.RowCount <= 8
                        && fz.GetString("pt.finds.items", "") != itemsBefore,
                        $"after {Tunables.Of("finds.days")} days: period {fz.GetInt("pt.finds.period", -1)}, {MerchantsUi.RowCount} new items, nothing sold");
                    yield return Shot("finds-refreshed", ArenaBumpsMax);
                }
                StoreGui.instance.Hide();
                // The network time goes back to its saved value before Haldor is destroyed, so
                // later steps do not inherit the jump.
                ZNet.instance.SetNetTime(timeBefore);
                ZNetScene.instance.Destroy(fgo);
            }
            // The stall is destroyed, the discovery radius reset and the saved known materials put
            // back before the bag is cleared.
            ZNetScene.instance.Destroy(ragn.gameObject);
            Tunables.TestSet("ragn.discover", null);
            p.m_knownMaterial.Clear();
            foreach (string m in had) p.m_knownMaterial.Add(m);
            Clear(p);
            // Prints OK or the number of failed checks, together with the errors captured since
            // the step began.
            Line($"  merchants: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
        }
    }
}
#pragma warning restore CS0618
