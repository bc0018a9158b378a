/*
 * Runs a scripted in-game check of two merchants as a coroutine: Ragn's gambling stall first, then
 * Haldor's Finds. It prepares the player with god mode, every recipe resource marked as known and
 * extra coins, spawns the stall next to them, and checks its level, map discovery, hover text and
 * gamble window. It then buys each category and replays the hard cases: a double click, a repeated
 * nonce, a full bag and an answer that never comes back. After that it spawns Haldor, resets his
 * stored finds and checks the offer, a sale, second and simultaneous buyers, a cancel and the
 * renewal after a jump in net time. The steps share the stall's ZDO ledger, the player's bag and
 * coins, and the acBad counter, so they must run in this order. Both exit paths restore the known
 * materials and the discovery tunable.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {
    public static partial class SelfTest {
        /// Merchants check: Ragn's gambling stall (placement, hover, window,
        /// every category bought once, double clicks, repeated requests, a
        /// full bag, a lost answer) and Haldor's Finds (offer, tooltip, sale,
        /// second buyers, cancel, renewal after the configured days).
        static IEnumerator MerchantsCheck(Player p){
            // ErrStart is paired with ErrStop in the summary line at the end, and acBad is reset
            // because that line reports it as the failure count for this check alone.
            ErrStart();
            acBad=0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            // The snapshot of known materials is restored at both exits, after the loop below has
            // added every recipe resource name to the set.
            var known=new HashSet<string>(p.m_knownMaterial);
            foreach(var rec in ObjectDB.instance.m_recipes){
              if(rec?.m_resources==null)continue;
              foreach(var r in rec.m_resources)
                if(r?.m_resItem!=null)p.m_knownMaterial.Add(r.m_resItem.m_itemData.m_shared.m_name);
            }
            // Coins to pay with, however far this build's costs run.
            for(var k=0;k<3;k++)p.GetInventory().AddItem("Coins",999,1,0,0L,"",false,false);
            NoMobs(p.transform.position);
            var fw=Fw(p);
            var cam=GameCamera.instance;

            // The 300 m discovery range matches the map-discovery assertion further down, and it
            // is reset to null on the early exit and at the end.
            Tunables.TestSet("ragn.discover",300f);

            var at=p.transform.position+fw*5f;
            // GetSolidHeight overwrites y only when it finds ground, and LookRotation(-fw) turns
            // the stall back toward the player.
            float gy;if(ZoneSystem.instance.GetSolidHeight(at,out gy,1000))at.y=gy;
            var stall=RagnStall.SpawnAt(at,Quaternion.LookRotation(-fw).eulerAngles.y);
            Ac(stall!=null,"Ragn's stall placed");
            NoMobs(at);
            // If the stall could not be placed, this undoes the same setup as the normal end:
            // tunable, known materials and Clear.
            if(stall==null){
              Tunables.TestSet("ragn.discover",null);
              p.m_knownMaterial.Clear();
              foreach(var n in known)p.m_knownMaterial.Add(n);
              Clear(p);
              yield break;
            }
            // facing the player
            yield return W(2f);

            var lvl=Encounter.LevelAt(stall.transform.position);
            Ac(stall.Level==lvl&&stall.Level>0,$"Ragn's level {stall.Level} = his place's level {lvl}, {stall.transform.childCount} parts");
            // Pins.seen is private and read by reflection, so a missing field or a non-dictionary
            // value leaves seen null and fails the check instead of throwing.
            var seen=AccessTools.Field(typeof(Pins),"seen")?.GetValue(null) as IDictionary;
            Ac(seen!=null&&seen.Contains(stall.Id),"the stall is discovered on the map within 300 m (Gambler mark)");

            // Standing in it: hover, then the window itself
            if(cam!=null)cam.m_distance=5f;
            // The player stands 0.2 above the counter and looks at a point one unit above the
            // stall's origin, so the trader is under the view for the hover and screenshot.
            p.transform.position=stall.Counter+Vector3.up*0.2f;
            p.SetLookDir((stall.transform.position+Vector3.up-p.transform.position).normalized,0f);
            yield return W(1f);
            yield return Shot("ragn-stall",0.3f);

            var hov=stall.Trader.GetHoverText();
            // The level is turned into a string for Contains, so level 3 also matches any "3" in
            // the text, such as in "13".
            Ac(hov.Contains(RagnStall.Name)&&hov.Contains(""+stall.Level),$"hover: name and level: {hov.Replace("\n"," | ")}");

            var counter=stall.Counter;
            yield return Open(p,stall.Trader,counter);
            yield return W(0.4f);

            // The gamble mode must have at least one category row, and the next checks read row
            // 0's tooltip for a percent sign and the stall level.
            Ac(MerchantsUi.Now==MerchantsUi.Mode.Gamble&&MerchantsUi.RowCount>0,$"gamble window: {MerchantsUi.RowCount} categories");
            Ac(MerchantsUi.RowTip(0).Contains("%")&&MerchantsUi.RowTip(0).Contains(""+stall.Level),"the tooltip shows level and odds before paying");
            Ac(HallMapShopWindow.IsOpen&&HallMapShopWindow.TestRows==MerchantsUi.RowCount,"Ragn sells in the shop window");
            Ac(HallMapShopWindow.Source.RenewTarget==null,"Ragn has no stock for the rune");
            yield return Shot("ragn-window",0.3f);

            // Every offer, one at a time.
            var rows=MerchantsUi.RowCount;
            // The stall's ZDO is taken once and reused for every ledger count below.
            var zdo=stall.GetComponent<ZNetView>().GetZDO();
            // Each category reopens the window and records coins and bag contents before buying.
            // Buy's result, the item that appears and the coin difference are judged after Busy
            // clears or 6 s pass. For example, 2000 coins before and 1880 after gives delta 120,
            // which must equal the row price exactly, so a double charge fails.
            for(var i=0;i<rows;i++){
              var cat=MerchantsUi.RowCat(i);
              var price=MerchantsUi.RowPrice(i);
              yield return Open(p,stall.Trader,counter);
              var coins=Merchants.Coins(p);
              var bag=Bag(p);
              MerchantsUi.Select(i);
              yield return null;
              if(i==0)yield return Shot("ragn-selected",0.2f);

              var bought=MerchantsUi.Buy(i);
              yield return Until(()=>!MerchantsUi.Busy,6f);
              yield return W(0.4f);

              var got=NewIn(p,bag);
              // Fits checks that the item's drop prefab belongs to the bought category, so an item
              // from the wrong category fails even when something arrived.
              var hadShape=got!=null&&Merchants.Fits(cat,got.m_dropPrefab);
              int itemLevel=got!=null?LevelOfItem(got):-1;
              int delta=coins-Merchants.Coins(p);
              Ac(bought&&got!=null&&hadShape,$"{cat}: got {(got==null?"nothing":got.m_dropPrefab.name+" "+Rarity.Of(got))}");
              Ac(delta==price,$"{cat}: charged {delta} once (price {price})");
              Ac(got==null||itemLevel==stall.Level,$"{cat}: item level {itemLevel} = stall level {stall.Level}");
              // Resale is the shared value times the stack, for example 20 × 5 = 100, and it must
              // stay strictly below the price, here 120.
              Ac(got==null||got.m_shared.m_value*got.m_stack<price,$"{cat}: resale {(got!=null?got.m_shared.m_value*got.m_stack:0)} < price {price}");

              if(i==0)yield return Shot("ragn-bought",0.2f);
              // Removing the purchase means the next round begins with the same bag contents as
              // this one.
              TakeAway(p,got);
            }
            yield return W(0.5f);

            // After every category has been bought and delivered, the stall's ledger must hold no
            // entries.
            Ac(Merchants.Ledger(zdo).Count==0,$"every purchase crossed out of the ledger ({Merchants.Ledger(zdo).Count} left)");

            yield return Open(p,stall.Trader,counter);

            // Two clicks while the first is still asking: only the first may go.
            {
                var coins=Merchants.Coins(p);
                var before=Bag(p);
                var price=MerchantsUi.RowPrice(0);
                // Both Buy calls happen in the same frame with no yield between them, so the
                // second comes while the first is still open and is expected to return false.
                var first=MerchantsUi.Buy(0);
                var second=MerchantsUi.Buy(0);

                yield return Until(()=>!MerchantsUi.Busy,6f);
                yield return W(0.4f);

                // New items are found by their difference from the snapshot taken before the
                // clicks.
                var mine=Bag(p).Where(x=>!before.Contains(x)).ToList();
                Ac(first&&!second&&mine.Count==1&&coins-Merchants.Coins(p)==price,
                  $"double click: second refused ({first}/{second}), {mine.Count} item, charged {coins-Merchants.Coins(p)} (price {price})");
                foreach(var item in mine)TakeAway(p,item);
            }

            // repeated request: same nonce, the basket is decided once
            {
                // Sending the same nonce twice, 0.5 s apart, must raise the Decided counter by
                // exactly one and return the same seed in both answers.
                var nonce=Merchants.NewNonce();
                var decidedBefore=Merchants.Decided;
                var answers=new List<Merchants.Entry>();
                var coins=Merchants.Coins(p);
                var before=Bag(p);
                Merchants.Send(Merchants.Op.Gamble,stall.Zid,nonce,(int)MerchantsUi.RowCat(0),0,null,(c,l)=>{if(l!=null)answers.AddRange(l);});
                yield return W(0.5f);
                Merchants.Send(Merchants.Op.Gamble,stall.Zid,nonce,(int)MerchantsUi.RowCat(0),0,null,(c,l)=>{if(l!=null)answers.AddRange(l);});
                yield return Until(()=>answers.Count>=2,4f);

                Ac(answers.Count==2&&answers[0].Seed==answers[1].Seed&&Merchants.Decided==decidedBefore+1,
                   $"repeated request: same seed ({(answers.Count==2?answers[0].Seed+"/"+answers[1].Seed:"-")}), decided once ({Merchants.Decided-decidedBefore})");

                // Both answers are delivered, yet the check expects one new item and one charge of
                // answers[0].Price.
                foreach(var a in answers)Merchants.Deliver(a,stall.Zid,stall.transform.position);
                yield return W(0.5f);
                var mine=Bag(p).Where(x=>!before.Contains(x)).ToList();
                Ac(mine.Count==1&&coins-Merchants.Coins(p)==answers[0].Price,
                   $"delivered once: {mine.Count} item, charged {coins-Merchants.Coins(p)}");
                foreach(var item in mine)TakeAway(p,item);
            }

            // Full bag at the purchase itself: refused before asking; a
            // decision taken anyway waits as a receipt until there is room.
            {
              var clubs=new List<ItemDrop.ItemData>();
              // The bag is filled with clubs, at most 64, until there is no empty slot or AddItem
              // returns null. The list keeps them for removal afterwards.
              for(var k=0;k<64&&p.GetInventory().HaveEmptySlot();k++){
                var f=p.GetInventory().AddItem("Club",1,1,0,0L,"",false,false);
                if(f==null)break;
                clubs.Add(f);
              }
              {
                var coins=Merchants.Coins(p);
                // With no empty slot, the UI purchase must refuse before sending anything and
                // leave the coin count unchanged.
                var fullBought=MerchantsUi.Buy(0);
                yield return W(0.6f);
                Ac(!p.GetInventory().HaveEmptySlot()&&!fullBought&&Merchants.Coins(p)==coins,
                   $"full bag: purchase refused before asking ({fullBought}), coins kept");
                yield return Shot("ragn-full",0.2f);

                var answers=new List<Merchants.Entry>();
                // Send is called directly, without the UI's bag check, so a decision is made
                // anyway. Delivering it must charge the price and leave one pending entry for the
                // player.
                Merchants.Send(Merchants.Op.Gamble,stall.Zid,Merchants.NewNonce(),(int)MerchantsUi.RowCat(0),0,null,(c,l)=>{if(l!=null)answers.AddRange(l);});
                yield return Until(()=>answers.Count>0,4f);

                if(answers.Count>0)Merchants.Deliver(answers[0],stall.Zid,stall.transform.position);
                // When no answer arrived, -1 is used as the expected charge.
                Ac(Merchants.Pending(p).Count==1&&coins-Merchants.Coins(p)==(answers.Count>0?answers[0].Price:-1),
                   $"paid with a full bag: {Merchants.Pending(p).Count} pending, charged {coins-Merchants.Coins(p)}");

                var bag=Bag(p);
                // Removing the last club frees exactly one slot, and GivePending must then hand
                // over that one pending purchase and empty the list.
                TakeAway(p,clubs[clubs.Count-1]);
                clubs.RemoveAt(clubs.Count-1);
                int given=Merchants.GivePending(p);
                var got=NewIn(p,bag);
                Ac(given==1&&got!=null&&Merchants.Pending(p).Count==0,"room made: the pending purchase is given ("+got?.m_dropPrefab?.name+")");
                TakeAway(p,got);
              }
              // The remaining clubs are taken out so the bag is back to its state before the
              // filling.
              foreach(var f in clubs)TakeAway(p,f);
            }

            // The answer lost on the way back: the decision waits in the
            // ledger and completes on the next visit.
            {
              var coins=Merchants.Coins(p);
              var bag=Bag(p);
              bool answered=false;
              // The callback only records that an answer came and never calls Deliver, which
              // leaves the decision in the ledger with nothing charged or given.
              Merchants.Send(Merchants.Op.Gamble,stall.Zid,Merchants.NewNonce(),(int)MerchantsUi.RowCat(0),0,null,(c,l)=>answered=true);
              yield return Until(()=>answered,4f);
              yield return W(0.3f);

              Ac(Merchants.Ledger(zdo).Count==1&&NewIn(p,bag)==null&&Merchants.Coins(p)==coins,
                 "lost answer: the decision waits in the ledger, nothing paid yet");

              // completes on the next visit, not before it
              HallMapShopWindow.Close();
              yield return W(0.3f);
              yield return Open(p,stall.Trader,counter);
              yield return W(0.6f);

              var got=NewIn(p,bag);
              Ac(got!=null&&coins-Merchants.Coins(p)>0&&Merchants.Ledger(zdo).Count==0,
                 $"next visit: completed ({got?.m_dropPrefab?.name}), ledger {Merchants.Ledger(zdo).Count}");
              TakeAway(p,got);
            }
            // The store window is hidden before Haldor is spawned, so his window is opened fresh.
            StoreGui.instance.Hide();
            yield return W(0.3f);

            var haldor=ZNetScene.instance.GetPrefab("Haldor");
            Ac(haldor!=null,"Haldor prefab");
            if(haldor!=null){
              // Cross(up, fw) is horizontal and perpendicular to fw. For fw = (0,0,1) it gives
              // (1,0,0), which puts Haldor 8 m to the stall's side.
              var hspot=stall.transform.position+Vector3.Cross(Vector3.up,fw)*8f;
              float hy;if(ZoneSystem.instance.GetSolidHeight(hspot,out hy,1000))hspot.y=hy;
              var trader=UnityEngine.Object.Instantiate(haldor,hspot,Quaternion.LookRotation(-fw));
              var haldorTrader=trader.GetComponent<Trader>();
              yield return W(1.5f);

              // standing in him: the window opens on his own Goods
              var hat=hspot+fw*2.4f;
              float ty;if(ZoneSystem.instance.GetSolidHeight(hat,out ty,1000))hat.y=ty;
              yield return Open(p,haldorTrader,hat);
              Ac(MerchantsUi.Now==MerchantsUi.Mode.Goods&&MerchantsUi.Haldor==haldorTrader,
                 "Haldor opens on his own Goods");
              yield return Shot("haldor-goods",0.2f);

              // The three stored finds keys are overwritten and the cached offer is forgotten, so
              // the Finds tab builds its offer again instead of reusing an older one.
              var fresh=trader.GetComponent<ZNetView>().GetZDO();
              fresh.Set("pt.finds.period",-1);
              fresh.Set("pt.finds.items","");
              fresh.Set("pt.finds.sold","");
              Finds.ForgetOffer();
              MerchantsUi.SetTab(MerchantsUi.Mode.Finds);
              // The wait ends when rows appear or the store closes, and a closed store is reopened
              // on the Finds tab below.
              yield return Until(()=>MerchantsUi.RowCount>0||!StoreGui.IsVisible(),8f);
              yield return W(0.6f);

              if(!StoreGui.IsVisible()){
                yield return Open(p,haldorTrader,hat);
                MerchantsUi.SetTab(MerchantsUi.Mode.Finds);
                yield return Until(()=>MerchantsUi.RowCount>0,8f);
              }

              var hz=trader.GetComponent<ZNetView>().GetZDO();
              var rowCount=MerchantsUi.RowCount;
              var period=hz.GetInt("pt.finds.period",-1);
              // The offer must hold between 6 and 8 items. The message also shows the stored finds
              // level next to the level of the place.
              Ac(rowCount>=6&&rowCount<=8,
                 $"Finds: {rowCount} items (6-8), period {period}, level {hz.GetInt("pt.finds.lvl",0)} (place {Encounter.LevelAt(hspot)})");
              var saleTime=ZNet.instance.GetTimeSeconds();
              // Fewer than two rows skip all remaining checks, because the simultaneous-buyer step
              // needs a second slot besides the one sold.
              if(rowCount<2){
                Line("  ! too few finds to go on: "+MerchantsUi.Details.Replace("\n"," | "));
              }else{
                Ac(MerchantsUi.TipsBound()==rowCount,$"Finds: {MerchantsUi.TipsBound()} of {rowCount} rows show the PoV tooltip of their item");
                int magic=0;
                for(var r=0;r<rowCount;r++)
                  if(Rarity.Of(MerchantsUi.RowItem(r))>=ItemRarity.Magic)magic++;
                Ac(magic==rowCount,$"Finds: all {rowCount} are magic or better");
                // The roll price is computed for row 0's category at the stored finds level, which
                // defaults to 1 when the key is missing, and the find must cost more.
                var roll=Merchants.Price(MerchantsUi.RowCat(0),hz.GetInt("pt.finds.lvl",1));
                Ac(MerchantsUi.RowPrice(0)>roll,$"a find costs more than a roll of its kind ({MerchantsUi.RowPrice(0)} > {roll})");
                MerchantsUi.Select(0);
                yield return null;
                yield return Shot("finds-window",0.3f);

                // the hover box, the same one every other row gets
                var row=((List<GameObject>)AccessTools.Field(typeof(StoreGui),"m_itemList").GetValue(StoreGui.instance))[0];
                var tip=row.GetComponent<UITooltip>();
                if(tip!=null){
                  tip.OnHoverStart(row);
                  yield return W(0.6f);
                  yield return Shot("finds-tooltip",0.2f);
                  UITooltip.HideTooltip();
                }

                // FirstOrDefault returns 0 when every row is locked, so row 0 is used in that
                // case.
                var free=Enumerable.Range(0,rowCount).FirstOrDefault(i=>!MerchantsUi.RowLocked(i));
                var shown=MerchantsUi.RowItem(free);
                var slot=MerchantsUi.RowSlot(free);
                var price=MerchantsUi.RowPrice(free);
                // The shown item's envelope guid, or an empty string when it has none, is compared
                // with the bought item's, together with the drop prefab.
                var guid=GearEnvelope.Of(shown)?.Guid??"";
                var coins=Merchants.Coins(p);
                var bag=Bag(p);
                var bought=MerchantsUi.Buy(free);
                yield return Until(()=>!MerchantsUi.Busy,6f);
                yield return W(0.6f);

                // what the player holds after the sale is the copy that was shown
                var got=NewIn(p,bag);
                Ac(bought&&got!=null&&(GearEnvelope.Of(got)?.Guid??"")==guid&&got.m_dropPrefab==shown.m_dropPrefab,
                   $"bought the shown copy: {got?.m_dropPrefab?.name} (same item id {guid.Length>0&&(GearEnvelope.Of(got)?.Guid??"")==guid})");
                Ac(coins-Merchants.Coins(p)==price,$"charged {coins-Merchants.Coins(p)} once (price {price})");
                // The row count must drop by one, and the sold entry for that slot must be
                // non-empty.
                Ac(MerchantsUi.RowCount==rowCount-1&&Finds.Sold(hz,Finds.Items(hz).Count)[slot].Length>0,
                   $"gone for everyone: {MerchantsUi.RowCount} rows left, place {slot} sold");
                yield return Shot("finds-bought",0.2f);

                // Starting from Ok means a reply that never comes leaves Ok in place, and the Gone
                // check fails.
                var second=Merchants.Code.Ok;
                var back=false;
                Merchants.Send(Merchants.Op.Find,hz.m_uid,Merchants.NewNonce(),period,slot,null,(c,l)=>{second=c;back=true;});
                yield return Until(()=>back,4f);

                Ac(second==Merchants.Code.Gone,$"a second buyer of the same find is refused ({second})");

                // Two buyers at once on one free place
                int pick=MerchantsUi.RowSlot(0)==slot?MerchantsUi.RowSlot(1):MerchantsUi.RowSlot(0);
                // pick is a slot other than the one just sold, taken from row 1 when row 0 still
                // maps to that slot.
                var codes=new List<Merchants.Code>();
                var won=new List<Merchants.Entry>();
                var npa=Merchants.NewNonce();
                var npb=Merchants.NewNonce();
                // Both requests for the same slot use different nonces and go out in the same
                // frame. Exactly one may return Ok and the other Gone, and only the Ok reply's
                // entries are kept in won.
                Merchants.Send(Merchants.Op.Find,hz.m_uid,npa,period,pick,null,(c,l)=>{codes.Add(c);if(c==Merchants.Code.Ok&&l!=null)won.AddRange(l);});
                Merchants.Send(Merchants.Op.Find,hz.m_uid,npb,period,pick,null,(c,l)=>{codes.Add(c);if(c==Merchants.Code.Ok&&l!=null)won.AddRange(l);});
                yield return Until(()=>codes.Count>=2,4f);
                Ac(codes.Count(c=>c==Merchants.Code.Ok)==1&&codes.Count(c=>c==Merchants.Code.Gone)==1,
                   "two buyers at once: "+string.Join("/",codes));

                // a cancel frees the place
                if(won.Count>0){
                  bool done=false;
                  Merchants.Send(Merchants.Op.Cancel,hz.m_uid,won[0].Nonce,0,0,null,(c,l)=>done=true);
                  yield return Until(()=>done,4f);
                }
                yield return W(0.8f);
                Ac(Finds.Sold(hz,Finds.Items(hz).Count)[pick].Length==0&&MerchantsUi.RowCount==rowCount-1,
                   $"a cancelled purchase frees the place ({MerchantsUi.RowCount} rows)");
                TakeAway(p,got);
                // The items string at this moment is kept so the renewed offer can be shown to
                // differ.
                var offerAtPurchase=hz.GetString("pt.finds.items","");

                // A new period after the configured number of days brings a new offer.
                double daySeconds=EnvMan.instance.m_dayLengthSec;
                // Net time jumps to the sale time plus the day length times the configured days.
                // For example, a 1800 s day and 2 days gives the sale time plus 3600 s, after
                // which the period must become period+1 with 6 to 8 new rows.
                ZNet.instance.SetNetTime(saleTime+daySeconds*Tunables.Of("finds.days"));
                yield return Until(()=>hz.GetInt("pt.finds.period",-1)==period+1,10f);
                yield return W(0.8f);
                Ac(hz.GetInt("pt.finds.period",-1)==period+1
                   &&MerchantsUi.RowCount>=6&&MerchantsUi.RowCount<=8
                   &&hz.GetString("pt.finds.items","")!=offerAtPurchase,
                   $"after {Tunables.Of("finds.days")} days: period {hz.GetInt("pt.finds.period",-1)}, {MerchantsUi.RowCount} new items, nothing sold");
                yield return Shot("finds-refreshed",0.3f);
              }

              StoreGui.instance.Hide();
              // Net time goes back to the value read before the sale, and the spawned Haldor is
              // destroyed.
              ZNet.instance.SetNetTime(saleTime);
              ZNetScene.instance.Destroy(trader);
            }

            // The cleanup repeats the early exit's restoration and also destroys the stall. The
            // summary then reports acBad and ErrStop's result.
            ZNetScene.instance.Destroy(stall.gameObject);
            Tunables.TestSet("ragn.discover",null);
            p.m_knownMaterial.Clear();
            foreach(var n in known)p.m_knownMaterial.Add(n);
            Clear(p);
            Line("  merchants: "+(acBad==0?"OK":acBad+" FAIL(s)")+"; errors: "+ErrStop());
        }
    }
}
