/*
 * Two coroutine self-tests run against a live player, each reporting through Ac and Line and
 * waiting between steps with Until and W so replies and frame updates land before the next read.
 * Shop registers a test gate at the player, opens the hall map shop, buys with added coins, fills
 * the bag to force a pending delivery, then spends runes on the open shop, a spawned Haldor, a
 * spawned Hildir when that prefab exists, and with nobody near. The rune count carries from one
 * renewal step to the next, so their order matters. MapSightSpeed grants every sight stat in an
 * arena, scatters props, checks the ore deposit registry against a fresh read, times and compares
 * two scan paths, and finally strips the stats and removes what it spawned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The hall map shop at a test gate: the offer, buying, a sold offer, a full bag that keeps the
        /// room pending, and the Rune of Renewed Trade on the shop, on Haldor, on Hildir and with no
        /// merchant near.
        /// </summary>
        private static IEnumerator Shop(Player p, string g)
        {
            Line("  -- shop");
            // The gate sits at the player's position with level 100, which the offer check below
            // compares each room's MinLevel against.
            HallMapServer.TestGates[g] = new HallMapServer.GateInfo { Found = true, Level = 100, Biome = Theme.Plains, Pos = p.transform.position };
            GameObject rune = ObjectDB.instance.GetItemPrefab("PT_RuneOfRenewedTrade");
            // True only when all three hold: the item prefab exists, a currency entry carries the
            // id, and some recipe produces an item of that name.
            bool carved = rune != null
                && LootCatalog.Currency.Any(c => c.Id == "PT_RuneOfRenewedTrade")
                && ObjectDB.instance.m_recipes.Any(r => r != null && r.m_item != null && r.m_item.name == "PT_RuneOfRenewedTrade");
            Ac(carved, "the Rune of Renewed Trade exists, drops from the rune channel and is carved at the Runecarver table");
            ItemDrop drop = rune?.GetComponent<ItemDrop>();
            // The tooltip is only logged; with no ItemDrop the empty string still lets Replace
            // run.
            string tip = drop != null ? drop.m_itemData.GetTooltip(-1) : "";
            Line("    rune tooltip: " + tip.Replace("\n", " | "));

            HallMapShopWindow.Open(g);
            yield return Until(() => HallMapShopWindow.View != null, 6f);
            yield return W(0.6f);
            var view = HallMapShopWindow.View;
            // If Until ran out its 6 seconds without a view, the failure is recorded and the rest
            // of the test is skipped.
            if (view == null) { Ac(false, "the shop did not open"); yield break; }

            // Each offered item is mapped back to its RoomDef; an item that resolves to null makes
            // the All check below fail.
            List<RoomDef> defs = view.Items.Select(HallMapItems.DefOf).ToList();
            Ac(view.Items.Count == 8 && defs.All(d => d != null && !d.Unique && d.MinLevel <= 100),
                string.Format("the shop offers {0} normal rooms of the gate's level, drawn by weight ({1})",
                    view.Items.Count, string.Join(AgComma, defs.Select(d => d?.Id))));

            // Two stacks of 999 coins are added before the coin count is read, so the later check
            // can demand a drop of exactly the price.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 999);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 999);
            int coins = Merchants.Coins(p);
            int price = HallMapShop.Price(defs[0]);
            int had = Have(p, defs[0].Id);
            HallMapShopWindow.TestSelect(0);
            HallMapShopWindow.Buy();
            yield return Until(() => !HallMapShopWindow.TestBusy, 5f);
            yield return W(ArenaFlat);
            view = HallMapShopWindow.View;
            // Passes only if the bag gained one copy, coins fell by exactly the price, and offer 0
            // is marked sold.
            Ac(Have(p, defs[0].Id) == had + 1 && Merchants.Coins(p) == coins - price && view.IsSold(0),
                string.Format("bought: the room in the bag for {0} coins, the offer sold ({1} left)", price, Merchants.Coins(p)));
            yield return Shot("hallmaps-shop", 0.3f);

            int coinsAfter = Merchants.Coins(p);
            // Selection is still offer 0, so this buy passes only if neither the bag count nor the
            // coins change.
            HallMapShopWindow.Buy();
            yield return Until(() => !HallMapShopWindow.TestBusy, 5f);
            yield return W(1f);
            Ac(Have(p, defs[0].Id) == had + 1 && Merchants.Coins(p) == coinsAfter, "a sold offer cannot be bought twice");

            var filler = new List<ItemDrop.ItemData>();
            // Adds stacks of 50 wood until no empty slot is left, capped at 400 rounds and
            // stopping if AddItem returns null; each stack is kept so it can be removed
            // afterwards.
            for (int l = 0; l < 400 && p.GetInventory().HaveEmptySlot(); l++)
            {
                ItemDrop.ItemData wood = p.GetInventory().AddItem("Wood", 50, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                if (wood == null) break;
                filler.Add(wood);
            }
            ItemDrop.ItemData next = ObjectDB.instance.GetItemPrefab(defs[1].Id)?.GetComponent<ItemDrop>()?.m_itemData;
            // Full means no empty slot and the second room cannot join an existing stack either;
            // if its prefab has no ItemDrop, only the slot test counts.
            bool full = !p.GetInventory().HaveEmptySlot() && (next == null || !p.GetInventory().CanAddItem(next, 1));
            Line(string.Format("    the bag before the buy: {0} wood stacks added, empty slot {1}, room fits {2}",
                filler.Count, p.GetInventory().HaveEmptySlot(), next != null && p.GetInventory().CanAddItem(next, 1)));
            int hadSecond = Have(p, defs[1].Id);
            int coinsBefore = Merchants.Coins(p);
            HallMapShopWindow.TestSelect(1);
            HallMapShopWindow.Buy();
            yield return Until(() => !HallMapShopWindow.TestBusy, 5f);
            yield return W(1f);
            // Pending is read while the bag is still full, before the wood is taken out.
            bool pending = Merchants.Pending(p).Any(i => HallMapItems.DefOf(i)?.Id == defs[1].Id);
            // Freeing the slots and waiting 4 seconds gives the pending room time to be delivered.
            foreach (ItemDrop.ItemData o in filler)
                p.GetInventory().RemoveItem(o);
            yield return W(4f);
            // Passes when the bag was full, the room was pending, and exactly one copy arrived
            // later; the amount paid is only logged.
            Ac(full && pending && Have(p, defs[1].Id) == hadSecond + 1,
                string.Format("a full bag keeps the bought room pending; it arrives when there is room (bag full {0}, paid {1}, pending {2}, in the bag {3})",
                    full, coinsBefore - Merchants.Coins(p), pending, Have(p, defs[1].Id) - hadSecond));

            // Two runes: one for the open shop, one for Haldor, so the counts checked afterwards
            // are 1 and then 0.
            p.GetInventory().AddItem(rune, 2);
            int period = view.Period;
            string before = string.Join(",", HallMapShopWindow.View.Items.Select(i => i.m_dropPrefab.name));
            // The checks treat a null return as a successful renewal and print a non-null one as
            // the reason.
            string used = HallMapShop.UseRenewal(p);
            yield return Until(() => HallMapShopWindow.View != null && HallMapShopWindow.View.Period != period, 6f);
            yield return W(0.6f);
            view = HallMapShopWindow.View;
            // Expects the period raised by exactly one, one rune left, and offer 0 unsold again,
            // since the renewed offers start fresh.
            Ac(used == null && view.Period == period + 1 && Have(p, "PT_RuneOfRenewedTrade") == 1 && !view.IsSold(0),
                string.Format("the rune renews the open shop: period {0} -> {1}, one rune spent, nothing sold ({2} -> {3})",
                    period, view.Period, before, string.Join(",", view.Items.Select(i => i.m_dropPrefab.name))));

            // Replays the Renew op with the last transaction id; after Ask refreshes the view, the
            // period must still be one above the saved value.
            string txn = HallMapClient.LastTxn;
            HallMapClient.Send("gate:" + g, HallMapServer.Op.Renew, txn, -1, 0, 0, "PT_RuneOfRenewedTrade", 1, null);
            yield return W(1f);
            HallMapShop.Ask(g, null);
            yield return W(1f);
            Ac(HallMapShopWindow.View.Period == period + 1, "the same use sent again renews nothing");
            HallMapShopWindow.Close();
            yield return W(0.5f);

            // The same spot, three metres ahead of the player, is used for both merchants.
            Vector3 spot = p.transform.position + p.transform.forward * 3f;
            GameObject haldor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"), spot, Quaternion.identity);
            yield return W(1f);
            ZDO hz = haldor.GetComponent<ZNetView>().GetZDO();
            int finds = Finds.PeriodNow(hz);
            used = HallMapShop.UseRenewal(p);
            // Waits for the renew counter on Haldor's ZDO to reach 1, which is the first renewal
            // of this new instance.
            yield return Until(() => hz.GetInt("pt.merch.renew", 0) == 1, 6f);
            yield return W(0.5f);
            // Expects Haldor's finds period raised by one and the second rune spent.
            Ac(used == null && hz.GetInt("pt.merch.renew", 0) == 1 && Finds.PeriodNow(hz) == finds + 1 && Have(p, "PT_RuneOfRenewedTrade") == 0,
                string.Format("the rune renews Haldor's finds nearby (period {0} -> {1})", finds, Finds.PeriodNow(hz)));
            ZNetScene.instance.Destroy(haldor);
            yield return W(0.5f);

            // If the Hildir prefab is missing the block is skipped and this rune serves the last
            // check; inside it a rune is added back, so the last check starts with one either way.
            p.GetInventory().AddItem(rune, 1);
            GameObject hildirPrefab = ZNetScene.instance.GetPrefab("Hildir");
            if (hildirPrefab != null)
            {
                GameObject hildir = UnityEngine.Object.Instantiate(hildirPrefab, spot, Quaternion.identity);
                yield return W(1f);
                used = HallMapShop.UseRenewal(p);
                yield return W(1f);
                Ac(used == null && Have(p, "PT_RuneOfRenewedTrade") == 0,
                    string.Format("Hildir keeps finds too, the rune renews them: «{0}», runes left {1}", used, Have(p, "PT_RuneOfRenewedTrade")));
                ZNetScene.instance.Destroy(hildir);
                yield return W(0.5f);
                p.GetInventory().AddItem(rune, 1);
            }

            used = HallMapShop.UseRenewal(p);
            yield return W(0.5f);
            // With no merchant near, a reason must come back and the rune must stay in the bag.
            Ac(used != null && Have(p, "PT_RuneOfRenewedTrade") == 1, "no merchant nearby: «" + used + "», the rune stays");
        }

        /// <summary>
        /// Map sight with every sight stat: the ore deposit list against a fresh read, the old and the
        /// new scan path timed and compared, and the marks cleared once the stats are gone.
        /// </summary>
        private static IEnumerator MapSightSpeed(Player p)
        {
            // Errors and failed checks are reset here so the closing summary counts only this
            // test.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // Every sight stat is granted at 1 so the scans have all kinds of marks to produce.
            Rows(new[] {
                new Mod(Stat.OreSight, 1f, false), new Mod(Stat.AzuriteSight, 1f, false), new Mod(Stat.ChestSight, 1f, false),
                new Mod(Stat.TreasureMap, 1f, false), new Mod(Stat.RareSight, 1f, false), new Mod(Stat.ShoalSight, 1f, false),
                new Mod(Stat.KitchenBell, 1f, false), new Mod(Stat.HarborMark, 1f, false), new Mod(Stat.DungeonSight, 1f, false),
                new Mod(Stat.SecondSweep, 1f, false) });
            // Every scattered object is collected so the finally block can remove it even when the
            // try ends early.
            var made = new List<GameObject>();
            Minimap map = Minimap.instance;
            try
            {
                Vector3 at = p.transform.position;
                // Bushes and plain rocks add bulk to the scene; the copper and tin rocks supply
                // ore deposits for the list check.
                Scatter("Bush01", 250, 8f, 70f, at, made);
                Scatter("Rock_3", 150, 10f, 75f, at, made);
                Scatter("rock4_copper", 25, 15f, 70f, at, made);
                Scatter("MineRock_Tin", 25, 12f, 65f, at, made);
                yield return W(2f);

                int inScene = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None).Length;
                Line(string.Format("  loaded: destructibles {0}, veins {1}, rocks {2}, chests {3}, ",
                        Registry.Destructibles.Count, Registry.Veins.Count, Registry.Rocks.Count, Registry.Chests.Count)
                    + string.Format("locations {0}, halls gates {1} (scene {2}); explore radius {3:0} m",
                        Location.s_allLocations.Count, HallsGate.Live.Count(g => g != null), inScene, map.m_exploreRadius));
                // Non-null entries in the gate registry must equal the HallsGate components found
                // in the scene.
                Ac(HallsGate.Live.Count(g => g != null) == inScene, "the gate registry holds every entrance in the scene");

                {
                    // Missing holds fresh ore deposits absent from the list, notOre holds listed
                    // ones the fresh read rejects; for example 50 fresh against 49 listed gives
                    // missing 1 and fails.
                    List<Destructible> all = Registry.Destructibles.Where(d => d != null).ToList();
                    var listed = new HashSet<Destructible>(Registry.OreDeposits.Where(d => d != null));
                    List<Destructible> fresh = all.Where(MapSight.IsOreDepositFresh).ToList();
                    List<Destructible> missing = fresh.Where(d => !listed.Contains(d)).ToList();
                    List<Destructible> notOre = listed.Where(d => !MapSight.IsOreDepositFresh(d)).ToList();
                    Line(string.Format("  ore deposits list: {0} of {1} destructibles (by a fresh read {2}); kinds: ", listed.Count, all.Count, fresh.Count)
                        + string.Join(AgComma, listed.GroupBy(d => Utils.GetPrefabName(d.gameObject)).Select(k => k.Key + " " + k.Count())));
                    Ac(fresh.Count > 0 && missing.Count == 0 && notOre.Count == 0,
                        string.Format("the list is exactly the ore deposits: missing {0}", missing.Count)
                        + (missing.Count > 0 ? " (" + string.Join(AgComma, missing.Take(5).Select(d => Utils.GetPrefabName(d.gameObject))) + ")" : "")
                        + string.Format(", not ore {0}", notOre.Count));
                }

                var stats = Progress.Current.Stats;
                // True selects the old path; both runs make 40 scans and return their mark keys,
                // which are compared as sets below.
                string oldNote = TimeScans(true, 40, p, map, stats, out double oldMean, out double oldMax, out int oldMarks, out int oldRebuilds, out HashSet<string> oldKeys);
                Line(string.Format("  old path: scan mean {0:0.000} ms, max {1:0.000} ms, marks {2}, pin rebuilds in {3} steady scans {4}",
                    oldMean, oldMax, oldMarks, 38, oldRebuilds) + oldNote);
                string newNote = TimeScans(false, 40, p, map, stats, out double newMean, out double newMax, out int newMarks, out int newRebuilds, out HashSet<string> newKeys);
                Line(string.Format("  new path: scan mean {0:0.000} ms, max {1:0.000} ms, marks {2}, pin rebuilds in {3} steady scans {4}",
                    newMean, newMax, newMarks, 38, newRebuilds) + newNote);
                Ac(newMarks > 0 && newKeys.SetEquals(oldKeys),
                    string.Format("both paths mark the same things: {0} / {1}", oldMarks, newMarks)
                    + (newKeys.SetEquals(oldKeys) ? "" : " (only old: " + string.Join(AgComma, oldKeys.Except(newKeys).Take(5))
                        + "; only new: " + string.Join(AgComma, newKeys.Except(oldKeys).Take(5)) + ")"));
                // Allows ten percent plus 0.05 ms: an old mean of 0.500 ms lets the new one reach
                // 0.600 ms.
                Ac(newMean <= oldMean * 1.1 + 0.05, string.Format("the new scan is not slower: {0:0.000} vs {1:0.000} ms", newMean, oldMean));
                Ac(newRebuilds == 0, string.Format("a scan that changes nothing does not rebuild the map's pins: {0} in {1}", newRebuilds, 38));
                Ac(MapSight.OreMarkCount > 0, string.Format("ore deposits and veins are on the map: {0} ore marks", MapSight.OreMarkCount));
                // Removing all stats must clear every mark within 1.5 seconds.
                Rows(Array.Empty<Mod>());
                yield return W(1.5f);
                Ac(MapSight.MarkCount == 0, string.Format("every sight taken away: marks cleared ({0} left)", MapSight.MarkCount));
            }
            finally
            {
                // Both scan flags are switched off however the try ends.
                MapSight.Measure = false;
                MapSight.Uncached = false;
                foreach (GameObject go in made)
                {
                    if (go == null) continue;
                    // Networked objects are destroyed through ZNetScene, the rest through Unity;
                    // nulls were already destroyed.
                    ZNetView nview = go.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid()) ZNetScene.instance.Destroy(go);
                    else UnityEngine.Object.Destroy(go);
                }
                // Stats are removed again in case the try ended before its own removal.
                Rows(Array.Empty<Mod>());
            }
            Line("  mapsight1116: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
