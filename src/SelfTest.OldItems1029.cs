/*
 * Three coroutine self-tests that each run inside a live player session, wait between steps with
 * W, and report pass or fail through chk, Ac and Line. Items1029 checks equipment slots and
 * crafted oils with their bonus drops, then has a smelter deliver bars into a vacuum chest.
 * TreasureMapChests builds two buried chests and opens them through the server step.
 * FieldPortalStations checks portal building against different mastery rows. Items1029 and
 * FieldPortalStations set Mod rows before their checks and call an empty Rows() at the end;
 * Items1029 also collects errors between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// items1029: equipment classification, crafted oils and their bonus drops,
        /// and smelter output delivered into a vacuum chest.
        private static IEnumerator Items1029(Player p)
        {
            ErrStart();
            int bad = 0;
            // chk adds one to bad for each failed check before passing the result on to skf, so
            // the closing summary can print how many checks failed.
            void chk(bool pass, string what) { if (!pass) bad++; skf(pass, what); }
            var db = ObjectDB.instance;

            Clear(p); Rows();
            p.SetGodMode(true);

            ski("chest", "ArmorLeatherChest");
            ski("helmet", "HelmetLeather");
            ski("cape", "CapeDeerHide");
            // skh takes a predicate over an item's type and armour; here it must find a Shoulder
            // item with zero or negative armour.
            skj("cape without armour", skh(sh => sh.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && sh.m_armor <= 0f));
            // When Rings.All is empty, null is passed in place of an item id; the belt line below
            // does the same.
            skj("ring", Rings.All.Length > 0 ? Rings.All[0].Id : null);
            skj("belt", Belts.All.Length > 0 ? Belts.All[0].Id : null);
            skj("trinket/amulet", skh(sh => sh.m_itemType == ItemDrop.ItemData.ItemType.Trinket));
            skj("utility (Wishbone)", "Wishbone");

            // a material is not equipment
            var stone = skg("Stone");
            // A missing Stone prefab counts as a pass, because inert is true when stone is null;
            // otherwise CanApply must refuse PT_BrandKall on Stone.
            bool inert = stone == null || !ItemAscension.CanApply("PT_BrandKall", stone, out _);
            chk(inert, "t1937 a material is not equipment: Stone refused " + inert + " (expected True)");

            // The Crackling Oil crafted through the same function the recipe uses, then
            // dropped through BonusDrop twice.
            var iv = InventoryGui.instance;
            // Without an InventoryGui, the whole oil, bomb and rune block counts as one failure
            // and is skipped.
            if (iv == null) chk(false, "t1933: no InventoryGui");
            else
            {
                // The GUI's craft recipe is overwritten below. The finally block puts this value
                // back and calls Rows() whether the block ends normally, throws, or the enumerator
                // is disposed early.
                var backup = iv.m_craftRecipe;
                try
                {
                    // OilPowerPct 0.60 and OilKeepPct 0.80 are set, followed by a 0.3 s wait,
                    // before anything is crafted.
                    Rows(new Mod(Stat.OilPowerPct, 0.60f), new Mod(Stat.OilKeepPct, 0.80f));
                    yield return W(0.3f);
                    {
                        var r = skk("PT_OilLightning");
                        if (r == null) { chk(false, "t1933: no recipe for PT_OilLightning"); }
                        else
                        {
                            iv.m_craftRecipe = r;
                            // main is the reference copy; its power, keep and crafter fields are
                            // what every extra must match.
                            var main = Crafting.CraftedCopy(iv, p);
                            float power = Brewing.Power(main), keep = Brewing.Keep(main);
                            // Snapshots of the ground drops and bag items are taken before
                            // BonusDrop, so only items that appear afterwards are counted.
                            var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
                            var inBag = new HashSet<ItemDrop.ItemData>(p.GetInventory().GetAllItems());
                            // the player's own pickup turned off while the extras land
                            bool pickupWas = Player.m_enableAutoPickup;
                            // Auto pickup stays off during the 1.6 s wait and is restored to its
                            // earlier value afterwards.
                            Player.m_enableAutoPickup = false;
                            // Two extras of the recipe's item are requested, with a fresh
                            // CraftedCopy passed along with them.
                            Gathering.BonusDrop(p, r.m_item.gameObject, null, 2, null, true,
                                Crafting.CraftedCopy(iv, p));
                            yield return W(1.6f);
                            Player.m_enableAutoPickup = pickupWas;
                            // the copies on the ground and the ones the pickup pulled into the bag
                            var grounded = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                                .Where(d => !before.Contains(d) && d.m_itemData.m_dropPrefab == main.m_dropPrefab).ToList();
                            // Extras are counted from two places: new ground drops with main's
                            // drop prefab, and new bag items that also share main's crafter id.
                            // Ground drops are not filtered by crafter.
                            var extras = grounded.Select(d => d.m_itemData)
                                .Concat(p.GetInventory().GetAllItems().Where(i => !inBag.Contains(i) &&
                                    i.m_dropPrefab == main.m_dropPrefab && i.m_crafterID == main.m_crafterID)).ToList();
                            // n sums stack sizes, so one stack of 2 and two stacks of 1 both give
                            // 2, while three single items give 3 and fail.
                            int n = extras.Sum(i => i.m_stack);
                            // Power and Keep are compared with exact float equality, so every
                            // extra must carry the very same values as main.
                            bool same = n == 2 && extras.All(i => Brewing.Power(i) == power && Brewing.Keep(i) == keep);
                            chk(power > 0f && keep > 0f && same, "t1933 extra Crackling Oil: main strength " + power.ToString("P0") + " duration " + keep.ToString("P0") +
                                " crafter " + main?.m_crafterName + "; extras " + n + " (" + grounded.Count + " on the ground, pickup was " + pickupWas + "): " +
                                string.Join(AgComma, extras.Select(i => i.m_stack + ":" + Brewing.Power(i) + ":" + Brewing.Keep(i) + ":" + i.m_crafterName)) + " (expected 2, same strength, duration and crafter, stacking)");
                            // Only the ground copies are destroyed, after claiming network
                            // ownership; any copies in the bag stay until the final Clear.
                            foreach (var d in grounded)
                                if (d != null && d.m_nview != null && d.m_nview.IsValid()) { d.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(d.gameObject); }
                        }
                    }

                    // For bombs and runes, the first ObjectDB recipe that passes the matching test
                    // is crafted. A missing recipe logs SKIP and does not add to bad.
                    foreach (var (file, isOf) in new[] { ("bomb", new Func<Recipe, bool>(rr => WeaponAffixes.For(rr.m_item.m_itemData, true, false, null).Kind == WeaponKind.Bombs)),
                                                       ("rune", new Func<Recipe, bool>(rr => Runecarver.IsRune(rr.m_item.m_itemData))) })
                    {
                        var r = db.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && isOf(x));
                        if (r == null) { Line("  SKIP t1933 " + file + ": no recipe"); continue; }
                        iv.m_craftRecipe = r;
                        var h = Crafting.CraftedCopy(iv, p);
                        // The crafted item's crafter name and id must both equal the local
                        // player's.
                        chk(h != null && h.m_crafterName == p.GetPlayerName() && h.m_crafterID == p.GetPlayerID(),
                            "t1933 extra " + file + " " + r.m_item.gameObject.name + ": crafter " + (h?.m_crafterName ?? "-") + " (expected " + p.GetPlayerName() + ")");
                    }
                }
                finally
                {
                    iv.m_craftRecipe = backup;
                    Rows();
                }
            }

            // --------------------- smelter output into a vacuum chest ---------------------
            if (VacuumChest.Prefab == null || ZNetScene.instance.GetPrefab("smelter") == null)
            {
                Line("  SKIP t1979: no vacuum chest or smelter prefab");
            }
            else
            {
                // The ToArena coroutine runs to completion before anything is placed.
                yield return ToArena(p);
                Transform pt = p.transform;
                Vector3 fw = pt.forward;
                // Forward is flattened to the horizontal and normalized. Vector3.Cross(up, fw)
                // then gives the horizontal right-hand direction.
                fw.y = 0f;
                fw.Normalize();
                Vector3 rt = Vector3.Cross(Vector3.up, fw);
                // The smelter spot is 5 units ahead, dropped onto the floor found by Floor.Under.
                Vector3 at = Floor.Under(pt.position + fw * 5f, 2f, SweepRadius);
                // SmeltClean with a radius of 15 runs both before placing and after the test.
                SmeltClean(at, 15f);
                yield return W(0.5f);
                var prefab = ZNetScene.instance.GetPrefab("smelter");
                // Both pieces are rotated with LookRotation(-fw), so they face back toward the
                // player.
                var sm = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-fw));
                // three steps to the side, on the floor it stands on
                var chest = UnityEngine.Object.Instantiate(VacuumChest.Prefab,
                    Floor.Under(at + rt * 3f, 2f, SweepRadius), Quaternion.LookRotation(-fw));
                yield return W(1f);
                var sc = sm.GetComponent<Smelter>();
                var cc = chest.GetComponent<Container>();
                // The check needs a valid smelter network view and local ownership of the chest,
                // whose inventory is cleared and read in each round.
                if (sc == null || cc == null || !sc.m_nview.IsValid() || !cc.m_nview.IsOwner())
                {
                    chk(false, "t1979: smelter/vacuum chest not ready or chest not owned here");
                }
                else
                {
                    VacuumChest.Set(cc, 8f, VacuumChest.Category.All);
                    yield return W(0.3f);
                    // Smelter.Spawn is reached by reflection and invoked with the ore name and a
                    // count of 1.
                    var spawn = AccessTools.Method(typeof(Smelter), "Spawn");
                    var zdo = sc.m_nview.GetZDO();
                    var bars = ObjectDB.instance.GetItemPrefab("Copper")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                    // Three rounds set s_cheated to 1, 2 and 0, with expected cheated flags of
                    // false, true and false; only the value 2 should mark the bars.
                    foreach (var (mastered, cheat) in new[] { (1, false), (2, true), (0, false) })
                    {
                        // The chest is emptied each round, so only that round's bars are counted.
                        cc.GetInventory().RemoveAll();
                        zdo.Set(ZDOVars.s_cheated, mastered);
                        // a stale queued flag would mark a fresh bar cheated
                        zdo.Set(ZDOVars.s_cheatedQueued, false);
                        spawn.Invoke(sc, new object[] { "CopperOre", 1 });
                        yield return W(0.2f);
                        // Bars are matched by the shared name of the Copper prefab; if that prefab
                        // is missing, bars is null and nothing matches.
                        var bagged = cc.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == bars).ToList();
                        bool colored = bagged.Count > 0 && bagged.All(i => i.m_cheated);
                        // && binds tighter than ||, so the check reads (bars present and flag as
                        // expected) or the bypass flag. With s_bypassCheatChecks set, every round
                        // passes.
                        chk(bagged.Count > 0 && colored == cheat || PlayerProfile.s_bypassCheatChecks,
                            "t1979 smelter s_cheated=" + mastered + ": bars in the vacuum chest " + bagged.Sum(i => i.m_stack) +
                            ", cheated " + colored + " (expected bars, " + cheat + ")");
                    }
                    // s_cheated is put back to 0 once all three rounds are done.
                    zdo.Set(ZDOVars.s_cheated, 0);
                }
                SmeltClean(at, 15f);
            }

            Clear(p); Rows();
            Line("  items1029: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// t2173: the buried chests, opened through the server step.
        private static IEnumerator TreasureMapChests(Player p)
        {
            Clear(p); yield return W(0.2f);
            var kept = new List<string>();
            var put = AccessTools.Method(typeof(TreasureMaps), "Put");
            // The random source is seeded with TickCount, and the stamp adds a six-digit number
            // (100000 to 999999) to each map id for this run.
            var rng = new System.Random(Environment.TickCount);
            var stamp = "t2173" + rng.Next(100000, 999999);
            var player = p.GetPlayerID();
            var session = ZDOMan.GetSessionID();
            // OwedTo is not public and is called by reflection, both with the player and with
            // null.
            var owed = AccessTools.Method(typeof(TreasureMapCache), "OwedTo");

            var dir = Fw(p);
            // The first chest goes 7 units ahead and the second 5 units to the right of it.
            var here = p.transform.position + dir * 7f;
            var there = here + Vector3.Cross(Vector3.up, dir) * 5f;

            // two chests: one unopened, one already open and holding an undelivered reward
            var r = TreasureMaps.ServerMakeAt(stamp + "a", here, rng);
            // kept collects every map id made here and is passed to Finish on both exits.
            kept.Add(r.Id);
            var r2 = TreasureMaps.ServerMakeAt(stamp + "b", there, rng);
            kept.Add(r2.Id);
            TreasureMapCache cache = null, cache2 = null;
            // Polls for up to 10 s in 0.25 s steps until both chests exist in the world.
            for (float w = 0f; w < 10f && (cache == null || cache2 == null); w += 0.25f)
            {
                cache = TreasureMapCache.Of(r.Id);
                cache2 = TreasureMapCache.Of(r2.Id);
                yield return W(0.25f);
            }
            Ac(cache != null && cache2 != null, "t2173 both chests are in the world");
            if (cache == null || cache2 == null) { Finish(p, kept); yield break; }
            var zdo = cache.GetComponent<ZNetView>().GetZDO();
            var zdo2 = cache2.GetComponent<ZNetView>().GetZDO();

            // a stale Cache id and one pointing at some other object both have to resolve to this chest
            r = TreasureMaps.Get(r.Id); r.Cache = new ZDOID(777L, 987654u); put.Invoke(null, new object[] { r });
            Ac(TreasureMaps.CacheZdo(TreasureMaps.Get(r.Id)) == zdo, "t2173 the chest is found by its map id when the id is stale");
            // The second case points Cache at the player's own ZDOID.
            r = TreasureMaps.Get(r.Id); r.Cache = p.GetZDOID(); put.Invoke(null, new object[] { r });
            Ac(TreasureMaps.CacheZdo(TreasureMaps.Get(r.Id)) == zdo, "t2173 and when the id points at another object");
            // A Beacon must be present, with a range within 0.01 of the tmap.beacon tunable.
            bool beaconed = cache.GetComponent<Beacon>() != null && Mathf.Abs(cache.GetComponent<Beacon>().m_range - Tunables.Of("tmap.beacon")) < 0.01f;
            var bcn = cache.GetComponent<Beacon>();
            Ac(beaconed, "the Wishbone hears a buried chest: range " + bcn?.m_range);

            // the server decides opener and reward and opens the chest
            bool opened = TreasureMaps.ServerOpen(r.Id, player, session);
            yield return W(0.3f);
            // Waits up to 3 s, in 0.25 s steps, for the Beacon to be removed from the opened
            // chest.
            for (float tw = 0f; tw < 3f && cache.GetComponent<Beacon>() != null; tw += 0.25f) yield return W(0.25f);
            Ac(cache.GetComponent<Beacon>() == null, "an opened chest is silent for the Wishbone");
            Ac(opened && TreasureMaps.Get(r.Id).State == 2 && cache.StateNow >= 2,
                "t2173 the server step opens it: ok " + opened + ", record state " + TreasureMaps.Get(r.Id).State + ", chest state " + cache.StateNow + " (expected true, 2, >=2)");
            // Waits up to 15 s for the chest state to reach 3.
            for (float w = 0f; w < 15f && cache.StateNow != 3; w += 0.25f) yield return W(0.25f);
            Ac(cache.StateNow == 3, "t2173 and its reward comes out");

            // r2 is marked opened (state 2) by this player and given a made-up cache id before
            // OwedTo is asked about the player.
            r2 = TreasureMaps.Get(r2.Id); r2.State = 2; r2.By = player;
            r2.Cache = new ZDOID(555L, 123456u); put.Invoke(null, new object[] { r2 });
            bool owedYou = (bool)owed.Invoke(cache2, new object[] { p });
            bool openedHere = TreasureMaps.ServerOpen(r2.Id, player, session);
            yield return W(0.3f);
            Ac(owedYou && openedHere && cache2.StateNow >= 2,
                "t2173 a spent map's chest opens for its opener: may open " + owedYou + ", ok " + openedHere + ", chest state " + cache2.StateNow);
            for (float w = 0f; w < 15f && cache2.StateNow != 3; w += 0.25f) yield return W(0.25f);
            // OwedTo with a null player must return false for the chest.
            Ac(!(bool)owed.Invoke(cache2, new object[] { null }), "t2173 nobody else is owed the chest");

            // Each record's Cache is set back to its chest's real ZDO id before Finish.
            foreach (var (id, objz) in new[] { (r.Id, zdo), (r2.Id, zdo2) })
            {
                var e = TreasureMaps.Get(id); e.Cache = objz.m_uid; put.Invoke(null, new object[] { e });
            }
            Finish(p, kept);
            // Drops within 12 units of both chest spots are cleared.
            ClearDropsNear(here, 12f); ClearDropsNear(there, 12f);
        }

        /// t2178: building a portal with the materials in a box beside the player and no bench.
        private static IEnumerator FieldPortalStations(Player p)
        {
            Clear(p);
            yield return W(0.2f);
            var pb = ZNetScene.instance.GetPrefab("portal_wood")?.GetComponent<Piece>();
            Ac(pb != null && pb.m_craftingStation != null, "t2178 portal piece, station " + pb?.m_craftingStation?.m_name);
            if (pb == null || pb.m_craftingStation == null) yield break;
            // If a build station of the portal's station name is in range, the test is skipped,
            // since it needs no bench nearby.
            if (CraftingStation.HaveBuildStationInRange(pb.m_craftingStation.m_name, p.transform.position) != null)
            { Line("  t2178 SKIP: a workbench is in range of the arena"); yield break; }
            var inv = p.GetInventory();
            // The box is placed 2 units ahead of the player and given the player's id and platform
            // user id as its creator.
            var box = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                p.transform.position + Fw(p) * 2f, Quaternion.identity);
            box.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            var boxc = box.GetComponent<Container>();
            yield return W(1.3f);
            // Each portal resource with a prefab is added to the box at the recipe amount, with
            // its drop prefab set on the item data.
            foreach (var q in pb.m_resources)
                if (q.m_resItem != null) { var d = Template(q.m_resItem.name); d.m_dropPrefab = ObjectDB.instance.GetItemPrefab(q.m_resItem.name); d.m_stack = q.m_amount; boxc.GetInventory().AddItem(d); }

            // fxr(true) is in effect for the first two checks and is switched off before the
            // checks that rely on the box.
            fxr(true);
            Rows();
            yield return W(0.4f);
            // The baseline with no Mod rows must not allow building.
            bool flatPortal = p.HaveRequirements(pb, Player.RequirementMode.CanBuild);

            // FieldPortal alone, at a flat value of 1, must allow building.
            Rows(new Mod(Stat.FieldPortal, 1f) { Form = Form.Flat });
            yield return W(0.4f);
            bool withPortal = p.HaveRequirements(pb, Player.RequirementMode.CanBuild);
            Ac(!flatPortal && withPortal,
                "t2178 materials in the bag, no bench: without the mastery " + flatPortal + ", with Field Portal " + withPortal + " (expected false, true)");

            fxr(false);
            // FieldPortal and ChestsBuilding together must allow building from the box.
            Rows(new Mod(Stat.FieldPortal, 1f) { Form = Form.Flat }, new Mod(Stat.ChestsBuilding, 1f) { Form = Form.Flat });
            yield return W(1.3f);
            bool both = p.HaveRequirements(pb, Player.RequirementMode.CanBuild);
            Ac(both, "t2178 materials in a box beside the player, Field Portal and box building: can build " + both + " (expected true)");

            // ChestsBuilding without FieldPortal must refuse.
            Rows(new Mod(Stat.ChestsBuilding, 1f) { Form = Form.Flat });
            yield return W(1.3f);
            bool alone = p.HaveRequirements(pb, Player.RequirementMode.CanBuild);
            Ac(!alone, "t2178 the same box without Field Portal and no bench: can build " + alone + " (expected false)");

            Rows();
            // The box is emptied, then destroyed through ZNetScene.
            boxc.GetInventory().RemoveAll();
            ZNetScene.instance.Destroy(box);
            Clear(p);
        }
    }
}
