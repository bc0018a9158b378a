/*
 * Runs two in-game test steps as coroutines, reporting each expectation through Ac and each
 * progress note through Line. MapShop registers a test gate, opens its shop, then buys an offer,
 * buys it again, buys with a full bag and spends runes on the shop, Haldor and Hildir. Every
 * action is followed by a wait (Until or W) before anything is read, because the results arrive
 * later. Each stage builds on the one before it: the same view, offer definitions, coins and rune
 * count carry through. MapSight1116Step places objects around the arena, measures the old and the
 * new map scan on them, and undoes its changes in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    // One hall map's shop: the view opens, the offers are normal rooms of the gate's level, a bought offer is sold once, and with a full bag the bought room waits until there is room. A Rune of Renewed Trade - it drops from the rune channel and is carved at the Runecarver table - renews the shop once, the same use sent again renews nothing, it renews Haldor's and Hildir's finds nearby and is refused with no merchant in reach.
    {
        static IEnumerator MapShop(Player p, string g)
        {
            Line("  -- shop");
            // The level 100 set here is the limit the offer check below holds each definition's
            // MinLevel to.
            HallMapServer.TestGates[g] = new HallMapServer.GateInfo
            { Found = true, Level = 100, Biome = Theme.Plains, Pos = p.transform.position };

            var rune = ObjectDB.instance.GetItemPrefab("PT_RuneOfRenewedTrade");
            // A single check covers three facts: the item prefab exists, it is listed as currency,
            // and a recipe produces it.
            Ac(rune != null && LootCatalog.Currency.Any(c => c.Id == "PT_RuneOfRenewedTrade")
                && ObjectDB.instance.m_recipes.Any(r => r != null && r.m_item != null && r.m_item.name == "PT_RuneOfRenewedTrade"),
                "the Rune of Renewed Trade exists, drops from the rune channel and is carved at the Runecarver table");
            // The pattern match means a missing prefab or ItemDrop logs no tooltip instead of
            // throwing.
            var runeTip = (rune != null ? rune.GetComponent<ItemDrop>() : null) is ItemDrop ri ? ri.m_itemData.GetTooltip() : "";
            Line("    rune tooltip: " + runeTip.Replace("\n", " | "));

            HallMapShopWindow.Open(g);
            // The step waits up to 6 seconds for the view and then settles briefly. A view that is
            // still null ends the step early, since every later stage reads view.Items.
            yield return Until(() => HallMapShopWindow.View != null, 6f);
            yield return W(0.6f);
            var view = HallMapShopWindow.View;
            if (view == null) { Ac(false, "the shop did not open"); yield break; }
            // Each offer is mapped back to its definition, and a null result fails the check
            // below. Later stages index defs[0] and defs[1], so at least two offers are needed.
            var defs = view.Items.Select(HallMapItems.DefOf).ToList();
            Ac(view.Items.Count == 8
                && defs.All(d => d != null && !d.Unique && !(d.MinLevel > 100)),
                $"the shop offers {view.Items.Count} normal rooms of the gate's level, drawn by weight ({string.Join(AgComma, defs.Select(d => d?.Id))})");

            // The purse gets two additions of 999 coins so it can cover the price. purse0 is read
            // afterwards, which makes the expected balance after the buy exactly purse0 minus
            // price.
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 999);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 999);
            int purse0 = Merchants.Coins(p);
            int price = HallMapShop.Price(defs[0]);
            // This baseline lets the check count exactly one new copy, even if the player already
            // carried that room.
            int wantHave = Have(p, defs[0].Id);
            HallMapShopWindow.TestSelect(0);
            HallMapShopWindow.Buy();
            yield return Until(() => !HallMapShopWindow.TestBusy, 5f);
            yield return W(ArenaFlat);
            // The view is read again after the purchase so that IsSold reflects the server's
            // answer.
            view = HallMapShopWindow.View;
            Ac(Have(p, defs[0].Id) == wantHave + 1 && Merchants.Coins(p) == purse0 - price && view.IsSold(0),
                $"bought: the room in the bag for {price} coins, the offer sold ({Merchants.Coins(p)} left)");
            yield return Shot("hallmaps-shop", ArenaBumpsMax);

            // The selection still points at the sold offer 0, so the second Buy must leave both
            // the coins and the room count unchanged.
            int paid = Merchants.Coins(p);
            HallMapShopWindow.Buy(); // already sold: nothing happens
            yield return Until(() => !HallMapShopWindow.TestBusy, 5f);
            yield return W(1f);
            Ac(Have(p, defs[0].Id) == wantHave + 1 && Merchants.Coins(p) == paid, "a sold offer cannot be bought twice");

            // A full bag: the coins are charged, the room waits in the staging bag and joins the pack once there is room again.
            var burned = new List<ItemDrop.ItemData>();
            // One wood stack is added per pass until no empty slot remains or an add returns null;
            // 400 only caps the loop. Every added item is kept so that exactly these can be
            // removed afterwards.
            for (int i = 0; i < 400; i++)
            {
                if (!p.GetInventory().HaveEmptySlot()) { break; }
                var one = p.GetInventory().AddItem("Wood", 50, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                if (one == null) { break; }
                burned.Add(one);
            }
            var roomItem = (ObjectDB.instance.GetItemPrefab(defs[1].Id)?.GetComponent<ItemDrop>())?.m_itemData;
            // The bag counts as full only if there is no empty slot and the room cannot join an
            // existing stack. A room item that cannot be resolved also counts as full.
            bool full = !p.GetInventory().HaveEmptySlot() && (roomItem == null || !p.GetInventory().CanAddItem(roomItem, 1));
            Line($"    the bag before the buy: {burned.Count} wood stacks added, empty slot {p.GetInventory().HaveEmptySlot()}, room fits {roomItem != null && p.GetInventory().CanAddItem(roomItem, 1)}");
            int wantHave2 = Have(p, defs[1].Id);
            int paid2 = Merchants.Coins(p);
            HallMapShopWindow.TestSelect(1);
            HallMapShopWindow.Buy();
            yield return Until(() => !HallMapShopWindow.TestBusy, 5f);
            yield return W(1f);
            // The pending list is checked before the wood is removed, because freeing slots lets
            // the waiting room move into the pack. Items are matched by their resolved display
            // name.
            bool parked = Merchants.Pending(p).Any(i => HallMapItems.DefOf(i)?.Id == defs[1].Id);
            foreach (var one in burned) { p.GetInventory().RemoveItem(one); }
            // After the wood is gone, the step waits 4 seconds so the pending room has time to
            // arrive.
            yield return W(4f);
            // The coins paid appear only in the message and are not part of the condition.
            Ac(full && parked && Have(p, defs[1].Id) == wantHave2 + 1,
                $"a full bag keeps the bought room pending; it arrives when there is room (bag full {full}, paid {paid2 - Merchants.Coins(p)}, pending {parked}, in the bag {Have(p, defs[1].Id) - wantHave2})");

            // The rune renews the open shop: a new period, one rune spent, nothing sold.
            p.GetInventory().AddItem(rune, 2);
            // The period is captured before the use, and the wait below ends once the view shows
            // exactly one more.
            var period = view.Period;
            string before = string.Join(",", HallMapShopWindow.View.Items.Select(i => i.m_dropPrefab.name));
            var refused = HallMapShop.UseRenewal(p);
            yield return Until(() => HallMapShopWindow.View != null && HallMapShopWindow.View.Period == period + 1, 6f);
            yield return W(0.6f);
            view = HallMapShopWindow.View;
            // A rune count of 1 proves only one of the two runes was spent. An unsold offer 0
            // proves the earlier sale did not carry into the new period.
            Ac(refused == null && view.Period == period + 1 && Have(p, "PT_RuneOfRenewedTrade") == 1 && !view.IsSold(0),
                $"the rune renews the open shop: period {period} -> {view.Period}, one rune spent, nothing sold ({before} -> {string.Join(",", view.Items.Select(i => i.m_dropPrefab.name))})");

            // The same use sent again: one rune renews once.
            string txn = HallMapClient.LastTxn;
            HallMapClient.Send("gate:" + g, HallMapServer.Op.Renew, txn, -1, 0, 0, "PT_RuneOfRenewedTrade", 1, null);
            yield return W(1f);
            HallMapShop.Ask(g);
            yield return W(1f);
            Ac(HallMapShopWindow.View.Period == period + 1, "the same use sent again renews nothing");
            HallMapShopWindow.Close();
            yield return W(0.5f);

            // Haldor nearby: the rune renews his finds.
            Vector3 spot = p.transform.position + p.transform.forward * 3f;
            var haldor = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Haldor"), spot, Quaternion.identity);
            yield return W(1f);
            ZDO hz = haldor.GetComponent<ZNetView>().GetZDO();
            // The period is read before the use, and the wait below watches the ZDO key
            // pt.merch.renew until it reaches 1.
            int baseP = Finds.PeriodNow(hz);
            var done = HallMapShop.UseRenewal(p);
            yield return Until(() => hz.GetInt("pt.merch.renew", 0) == 1, 6f);
            yield return W(0.5f);
            // A rune count of 0 here means the second of the two runes was spent.
            Ac(done == null && hz.GetInt("pt.merch.renew", 0) == 1 && Finds.PeriodNow(hz) == baseP + 1 && Have(p, "PT_RuneOfRenewedTrade") == 0,
                $"the rune renews Haldor's finds nearby (period {baseP} -> {Finds.PeriodNow(hz)})");
            ZNetScene.instance.Destroy(haldor);
            yield return W(0.5f);

            // Hildir keeps finds too; and with no merchant in reach the use is refused and the rune stays.
            p.GetInventory().AddItem(rune, 1);
            var hdPrefab = ZNetScene.instance.GetPrefab("Hildir");
            GameObject hildir = null;
            if (hdPrefab != null)
            {
                hildir = UnityEngine.Object.Instantiate(hdPrefab, spot, Quaternion.identity);
                yield return W(1f);
                done = HallMapShop.UseRenewal(p);
                yield return W(1f);
                Ac(done == null && Have(p, "PT_RuneOfRenewedTrade") == 0,
                    $"Hildir keeps finds too, the rune renews them: «{done}», runes left {Have(p, "PT_RuneOfRenewedTrade")}");
                ZNetScene.instance.Destroy(hildir);
                yield return W(0.5f);
                // The spent rune is replaced so the refusal check starts from one rune and can
                // expect one to remain.
                p.GetInventory().AddItem(rune, 1);
                hildir = null;
            }
            // At this point both merchants have been destroyed. A non-null result is the refusal
            // text, and it is shown in the message.
            done = HallMapShop.UseRenewal(p);
            yield return W(0.5f);
            Ac(done != null && Have(p, "PT_RuneOfRenewedTrade") == 1,
                $"no merchant nearby: «{done}», the rune stays");
        }
        static IEnumerator MapSight1116Step(Player p)
        // mapsight1116: the map's sight in a loaded world, measured and checked. The old and the new scan run over the same objects: they must mark the same things, the new one must be no slower and must not rebuild the map's pins when nothing changed. The ore deposit list and the halls gate registry are checked against the scene.
        {
            // ErrStart and ErrStop bracket the step, and acBad is set to zero so the summary
            // counts only this step's failures.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // Every sight stat is granted at 1 so both scans have marks to make; an empty Rows
            // call removes them again.
            Rows(new[] { new Mod(Stat.OreSight, 1f), new Mod(Stat.AzuriteSight, 1f), new Mod(Stat.ChestSight, 1f), new Mod(Stat.TreasureMap, 1f), new Mod(Stat.RareSight, 1f), new Mod(Stat.ShoalSight, 1f), new Mod(Stat.KitchenBell, 1f), new Mod(Stat.HarborMark, 1f), new Mod(Stat.DungeonSight, 1f), new Mod(Stat.SecondSweep, 1f) });
            // Something for the measurement to do: bushes, rocks and ore deposits around the arena; then both scans are measured.
            var made = new List<GameObject>();
            var map = Minimap.instance;
            try
            {
                var at = p.transform.position;
                makeMapSubject("Bush01", 250, 8f, 70f);
                makeMapSubject("Rock_3", 150, 10f, 75f);
                makeMapSubject("rock4_copper", 25, 15f, 70f);
                makeMapSubject("MineRock_Tin", 25, GbClear, 65f);
                yield return W(2f);
                // The halls gates are in the world.
                int scene = UnityEngine.Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None).Length;
                Line($"  loaded: destructibles {Registry.Destructibles.Count}, veins {Registry.Veins.Count}, rocks {Registry.Rocks.Count}, chests {Registry.Chests.Count}, "
                    + $"locations {Location.s_allLocations.Count}, halls gates {HallsGate.Live.Count(g => g != null)} (scene {scene}); explore radius {map.m_exploreRadius:0} m");
                Ac(HallsGate.Live.Count(g => g != null) == scene,
                    "the gate registry holds every entrance in the scene");
                // The ore deposits, by a fresh check and by the list.
                {
                    // The list and a fresh check are compared in both directions. missing holds
                    // ore the list lacks, and extra holds listed entries that are not ore.
                    // fresh.Count > 0 keeps the check from passing on an empty scene.
                    var vanish = Registry.Destructibles.Where(d => d != null).ToList();
                    var listed = new HashSet<Destructible>(Registry.OreDeposits.Where(d => d != null));
                    var fresh = vanish.Where(MapSight.IsOreDepositFresh).ToList();
                    var missing = fresh.Where(d => !listed.Contains(d)).ToList();
                    var extra = listed.Where(d => !MapSight.IsOreDepositFresh(d)).ToList();
                    Line($"  ore deposits list: {listed.Count} of {vanish.Count} destructibles (by a fresh read {fresh.Count}); kinds: "
                        + string.Join(AgComma, listed.GroupBy(d => Utils.GetPrefabName(d.gameObject)).Select(g => $"{g.Key} {g.Count()}")));
                    Ac(fresh.Count > 0 && missing.Count == 0 && extra.Count == 0,
                        $"the list is exactly the ore deposits: missing {missing.Count}" + (missing.Count > 0 ? " (" + string.Join(AgComma, missing.Take(5).Select(d => Utils.GetPrefabName(d.gameObject))) + ")" : "")
                        + $", not ore {extra.Count}");
                }
                var stats = Progress.Current.Stats;
                // Both paths run 40 scans over the same objects and return a mean time, a maximum,
                // a mark count, a rebuild count and the set of marked things. The log labels the
                // rebuilds as counted over 40 minus 2 steady scans.
                string oldWork = probeMapScan(true, 40, out double oldMean, out double oldMax, out int oldMarks, out int oldBuilds, out var oldSet);
                Line($"  old path: scan mean {oldMean:0.000} ms, max {oldMax:0.000} ms, marks {oldMarks}, pin rebuilds in {40 - 2} steady scans {oldBuilds}" + oldWork);
                string newWork = probeMapScan(false, 40, out double newMean, out double newMax, out int newMarks, out int newBuilds, out var newSet);
                Line($"  new path: scan mean {newMean:0.000} ms, max {newMax:0.000} ms, marks {newMarks}, pin rebuilds in {40 - 2} steady scans {newBuilds}" + newWork);
                // The marked sets must match, not just their counts. On a mismatch, up to five
                // entries unique to each side are listed.
                Ac(newMarks > 0 && newSet.SetEquals(oldSet), $"both paths mark the same things: {oldMarks} / {newMarks}" + (newSet.SetEquals(oldSet) ? "" : " (only old: " + string.Join(AgComma, oldSet.Except(newSet).Take(5)) + "; only new: " + string.Join(AgComma, newSet.Except(oldSet).Take(5)) + ")"));
                // The new mean may exceed the old one by 10 percent plus 0.05 ms. For example, an
                // old mean of 1.000 ms allows up to 1.150 ms.
                Ac(newMean <= oldMean * 1.10 + 0.05, $"the new scan is not slower: {newMean:0.000} vs {oldMean:0.000} ms");
                Ac(newBuilds == 0, $"a scan that changes nothing does not rebuild the map's pins: {newBuilds} in {40 - 2}");
                Ac(MapSight.OreMarkCount > 0, $"ore deposits and veins are on the map: {MapSight.OreMarkCount} ore marks");
                // Every sight taken away: the marks clear.
                Rows(System.Array.Empty<Mod>());
                // After the sights are removed, the step waits 1.5 seconds for the map to refresh
                // before requiring zero marks.
                yield return W(1.5f);
                Ac(MapSight.MarkCount == 0, $"every sight taken away: marks cleared ({MapSight.MarkCount} left)");
            }
            finally
            {
                // The finally block turns off both scan flags and removes the spawned objects,
                // whether the checks finish or throw.
                MapSight.Measure = false;
                MapSight.Uncached = false;
                foreach (var o in made)
                {
                    if (o != null)
                    {
                        var nv = o.GetComponent<ZNetView>();
                        // A networked object goes through the scene, anything else is destroyed directly.
                        if (nv != null && nv.IsValid()) { ZNetScene.instance.Destroy(o); }
                        else { UnityEngine.Object.Destroy(o); }
                    }
                }
                // Rows is cleared again here so no sight stat remains if the try block ended
                // early.
                Rows(System.Array.Empty<Mod>());
            }
            // The summary prints OK only when no check failed, then the errors collected since
            // ErrStart.
            Line("  mapsight1116: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
