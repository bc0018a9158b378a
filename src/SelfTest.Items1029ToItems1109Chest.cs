/*
 * A coroutine self-test that checks game items and systems, writing one OK or PROBLEM line per
 * check. The first routine checks which item kinds count as equipment. It then crafts extra oils,
 * bombs and runes from the current crafting recipe and checks their strength, duration and
 * crafter. It also checks that a smelter's cheated flag reaches copper bars collected by a vacuum
 * chest. The second routine builds two treasure-map chests, corrupts their stored chest ids and
 * checks that lookup, opening and reward still work before putting the ids back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Failures are counted in bad and reported in the summary at the end, while ErrStart and
        /// ErrStop bracket the whole run.
        /// </summary>
        private static IEnumerator Items1029Step(Player p)
        {
            ErrStart();
            int bad = 0;
            var db = ObjectDB.instance;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            // Every check goes through ok, so bad is the number of PROBLEM lines.
            void ok(bool cond, string what)
            {
                Line(what + (cond ? "  OK" : "  PROBLEM"));
                if (!cond) bad++;
            }
            // Returns null when the prefab or its ItemDrop is missing, and accepts then fails the
            // check.
            ItemDrop.ItemData itemOf(string name) =>
                db.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData;
            // Picks the prefab name of the first ItemDrop in the item list whose shared data
            // matches, or null if none matches.
            string firstId(Func<ItemDrop.ItemData.SharedData, bool> match) =>
                db.m_items.Select(o => o != null ? o.GetComponent<ItemDrop>() : null)
                    .FirstOrDefault(d => d != null && match(d.m_itemData.m_shared))?.gameObject.name;
            // A null id fails with "-" in the message, so a missing ring, belt or matching item
            // shows up as a PROBLEM rather than being skipped.
            void accepts(string what, string id)
            {
                var data = id == null ? null : itemOf(id);
                ok(data != null && Loot.ItemAscension.CanApply("PT_BrandKall", data, out _),
                    $"t1937 {what} \"{id ?? "-"}\" is equipment");
            }
            // Just forwards to accepts, so crafted and non-crafted items get the same equipment
            // check.
            void crafted(string slot, string item) => accepts(slot, item);
            Recipe recipeOf(string name) =>
                db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.gameObject.name == name);

            crafted("chest", "ArmorLeatherChest");
            crafted("helmet", "HelmetLeather");
            crafted("cape", "CapeDeerHide");
            accepts("cape without armour", firstId(sh => sh.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && sh.m_armor <= 0f));
            accepts("ring", Rings.All.Length != 0 ? Rings.All[0].Id : null);
            accepts("belt", Belts.All.Length != 0 ? Belts.All[0].Id : null);
            accepts("trinket/amulet", firstId(sh => sh.m_itemType == ItemDrop.ItemData.ItemType.Trinket));
            accepts("utility (Wishbone)", "Wishbone");
            // A material is never equipment.
            var stoneItem = itemOf("Stone");
            // A missing Stone prefab counts as refused, so this check fails only when CanApply
            // accepts a real material.
            bool refused = stoneItem == null || !Loot.ItemAscension.CanApply("PT_BrandKall", stoneItem, out _);
            ok(refused, $"t1937 a material is not equipment: Stone refused {refused} (expected True)");

            var gui = InventoryGui.instance;
            if (gui == null)
            {
                ok(false, "t1933: no InventoryGui");
            }
            else
            {
                // The GUI's current craft recipe is overwritten below, so it is saved here and
                // restored in the finally block, even if the coroutine stops early.
                var saved = gui.m_craftRecipe;
                bool? pickupBack = null;
                try
                {
                    Rows(new Mod(Stat.OilPowerPct, 0.6f, false), new Mod(Stat.OilKeepPct, 0.8f, false));
                    yield return W(ArenaBumpsMax);
                    var oil = recipeOf("PT_OilLightning");
                    if (oil == null)
                    {
                        ok(false, "t1933: no recipe for PT_OilLightning");
                    }
                    else
                    {
                        gui.m_craftRecipe = oil;
                        // This copy is only the reference for strength, duration and crafter; the
                        // extras compared against it come from a second CraftedCopy passed to
                        // BonusDrop.
                        var main = Crafting.CraftedCopy(gui, p);
                        float power = Brewing.Power(main);
                        float keep = Brewing.Keep(main);
                        // Snapshots of the world drops and the bag contents let the check count
                        // only items that BonusDrop adds, wherever they land.
                        var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
                        var inBag = new HashSet<ItemDrop.ItemData>(p.GetInventory().GetAllItems());
                        bool pickup = Player.m_enableAutoPickup;
                        // Auto pickup is turned off so extras stay on the ground while the
                        // coroutine yields, and it is restored before counting.
                        pickupBack = pickup;
                        Player.m_enableAutoPickup = false;
                        Gathering.BonusDrop(p, oil.m_item.gameObject, null, 2, null, true, Crafting.CraftedCopy(gui, p));
                        yield return W(1.6f);
                        Player.m_enableAutoPickup = pickup;
                        pickupBack = null;
                        var ground = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                            .Where(d => !before.Contains(d)).ToList();
                        var extras = ground.Select(d => d.m_itemData)
                            .Concat(p.GetInventory().GetAllItems().Where(i => !inBag.Contains(i))).ToList();
                        // The stack sizes are summed, so one stack of 2 or two stacks of 1 both
                        // meet the expected 2, which is why the message says stacking.
                        int count = extras.Sum(i => i.m_stack);
                        bool same = count == 2 && extras.All(i =>
                            Brewing.Power(i) == power && Brewing.Keep(i) == keep && i.m_crafterName == main?.m_crafterName);
                        ok(power > 0f && keep > 0f && same,
                            string.Format("t1933 extra Crackling Oil: main strength {0:P0} duration {1:P0} crafter {2}; extras {3} ({4} on the ground, pickup was {5}): ",
                                power, keep, main?.m_crafterName, count, ground.Count, pickup)
                            + string.Join(AgComma, extras.Select(i => $"{i.m_stack}x {Brewing.Power(i):P0}/{Brewing.Keep(i):P0} {i.m_crafterName}"))
                            + " (expected 2, same strength, duration and crafter, stacking)");
                        // Only networked drops with a valid view are removed, and ownership is
                        // claimed before each one is destroyed.
                        foreach (var o in ground)
                        {
                            if (o != null && o.m_nview != null && o.m_nview.IsValid())
                            {
                                o.m_nview.ClaimOwnership();
                                ZNetScene.instance.Destroy(o.gameObject);
                            }
                        }
                    }

                    // For each kind, the first recipe that matches is used, and the check only
                    // needs the crafted copy to carry this player's name and id.
                    foreach (var (kind, pick) in new (string, Func<Recipe, bool>)[]
                             {
                                 ("bomb", r => WeaponAffixes.For(r.m_item.m_itemData, true, false, null).Kind == WeaponKind.Bombs),
                                 ("rune", r => Runecarver.IsRune(r.m_item.m_itemData))
                             })
                    {
                        var recipe = db.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && pick(x));
                        if (recipe == null)
                        {
                            Line("  SKIP t1933 " + kind + ": no recipe");
                            continue;
                        }
                        gui.m_craftRecipe = recipe;
                        var extra = Crafting.CraftedCopy(gui, p);
                        ok(extra != null && extra.m_crafterName == p.GetPlayerName() && extra.m_crafterID == p.GetPlayerID(),
                            "t1933 extra " + kind + " " + recipe.m_item.gameObject.name + ": crafter " + (extra?.m_crafterName ?? "-")
                            + " (expected " + p.GetPlayerName() + ")");
                    }
                }
                finally
                {
                    gui.m_craftRecipe = saved;
                    if (pickupBack.HasValue) Player.m_enableAutoPickup = pickupBack.Value;
                    Rows();
                }
            }

            // Without either prefab the whole smelter check is skipped and does not count as a
            // problem.
            if (VacuumChest.Prefab == null || ZNetScene.instance.GetPrefab("smelter") == null)
            {
                Line("  SKIP t1979: no vacuum chest or smelter prefab");
            }
            else
            {
                yield return ToArena(p);
                // The forward vector is flattened and normalized so both objects stand level. The
                // smelter goes 5 units ahead and the chest 3 units to its side, both facing back
                // toward the player.
                var fwd = p.transform.forward;
                fwd.y = 0f;
                fwd.Normalize();
                var side = Vector3.Cross(Vector3.up, fwd);
                var at = Floor.Under(p.transform.position + fwd * 5f, 2f, 40f);
                // The area is cleaned both before placement and after the test, so leftovers from
                // earlier runs do not change the results.
                SmeltClean(at, 15f);
                yield return W(0.5f);
                var smelterObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("smelter"), at, Quaternion.LookRotation(-fwd));
                var chestObject = UnityEngine.Object.Instantiate(VacuumChest.Prefab, Floor.Under(at + side * 3f, 2f, 40f), Quaternion.LookRotation(-fwd));
                yield return W(1f);
                var smelter = smelterObject.GetComponent<Smelter>();
                var chest = chestObject.GetComponent<Container>();
                // The chest must be owned here, because its inventory is read and emptied directly
                // below.
                if (smelter == null || chest == null || !smelter.m_nview.IsValid() || !chest.m_nview.IsOwner())
                {
                    ok(false, "t1979: smelter/vacuum chest not ready or chest not owned here");
                }
                else
                {
                    VacuumChest.Set(chest, 8f, VacuumChest.Category.All);
                    yield return W(ArenaBumpsMax);
                    // Spawn is not public, so it is looked up and invoked through reflection as if
                    // the smelter had finished one ore.
                    var spawn = AccessTools.Method(typeof(Smelter), "Spawn");
                    var zdo = smelter.m_nview.GetZDO();
                    // Bars are matched by the shared display name of the Copper prefab; if that
                    // prefab is missing, nothing matches and every round fails.
                    string bars = ObjectDB.instance.GetItemPrefab("Copper")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                    // Only s_cheated value 2 should mark the bars as cheated, while 1 and 0 should
                    // not. The chest is emptied each round so bars from an earlier round are not
                    // counted again.
                    foreach (var (cheated, expected) in new[] { (1, false), (2, true), (0, false) })
                    {
                        chest.GetInventory().RemoveAll();
                        zdo.Set(ZDOVars.s_cheated, cheated, false);
                        zdo.Set(ZDOVars.s_cheatedQueued, false);
                        spawn.Invoke(smelter, new object[] { "CopperOre", 1 });
                        yield return W(0.2f);
                        var got = chest.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == bars).ToList();
                        bool flagged = got.Count > 0 && got.All(i => i.m_cheated);
                        // && binds tighter than ||, so with s_bypassCheatChecks set the check
                        // passes whatever the bars show.
                        ok(got.Count > 0 && flagged == expected || PlayerProfile.s_bypassCheatChecks,
                            string.Format("t1979 smelter s_cheated={0}: bars in the vacuum chest {1}, cheated {2} (expected bars, {3})",
                                cheated, got.Sum(i => i.m_stack), flagged, expected));
                    }
                    // The cheated flag is reset so the smelter is left unflagged before it is
                    // cleaned away.
                    zdo.Set(ZDOVars.s_cheated, 0, false);
                }
                SmeltClean(at, 15f);
            }

            Clear(p);
            Rows();
            Line("  items1029: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Two map records are created, and their chest ids are overwritten and stored through Put
        /// to check lookup and opening. Each id is restored before Finish removes the records.
        /// </summary>
        private static IEnumerator Items1109Chest(Player p)
        {
            Clear(p);
            yield return W(0.2f);

            var recorded = new List<string>();
            var put = AccessTools.Method(typeof(Encounters.TreasureMaps), "Put");
            var rnd = new System.Random(Environment.TickCount);
            // The random six-digit suffix keeps the records from different runs apart, and the
            // same Random also feeds ServerMakeAt.
            string mark = "t2173" + rnd.Next(100000, 999999);
            long mine = p.GetPlayerID();
            long session = ZDOMan.GetSessionID();
            var spot = Fw(p);
            // The first chest sits 7 units along Fw(p) and the second 5 units to the side of it.
            var first = p.transform.position + spot * 7f;
            var second = first + Vector3.Cross(Vector3.up, spot) * 5f;

            // Two records, so two chests.
            var a = Encounters.TreasureMaps.ServerMakeAt(mark + "a", first, rnd, null);
            recorded.Add(a.Id);
            var b = Encounters.TreasureMaps.ServerMakeAt(mark + "b", second, rnd, null);
            recorded.Add(b.Id);
            Encounters.TreasureMapCache froma = null, fromb = null;
            // Polls every 0.25 seconds for up to 10 seconds, which is 40 tries, until both chests
            // have registered a cache.
            for (float t = 0; t < 10f && (froma == null || fromb == null); t += 0.25f)
            {
                froma = Encounters.TreasureMapCache.Of(a.Id); fromb = Encounters.TreasureMapCache.Of(b.Id);
                yield return W(0.25f);
            }
            Ac(froma != null && fromb != null, "t2173 both chests are in the world");
            // Without both chests nothing below can run, so only the recorded ids are cleaned up.
            if (froma == null || fromb == null) { Finish(p, recorded); yield break; }
            var zdoa = froma.GetComponent<ZNetView>().GetZDO();
            var zdob = fromb.GetComponent<ZNetView>().GetZDO();

            // An id can go stale or point at another object; the chest is still found by its map id.
            a = Encounters.TreasureMaps.Get(a.Id); a.Cache = new ZDOID(777, 987654);
            // Put is not public and is invoked through reflection to store the record with its
            // broken chest id.
            put.Invoke(null, new object[] { a });
            Ac(Encounters.TreasureMaps.CacheZdo(Encounters.TreasureMaps.Get(a.Id)) == zdoa, "t2173 the chest is found by its map id when the id is stale");
            a = Encounters.TreasureMaps.Get(a.Id); a.Cache = p.GetZDOID();
            put.Invoke(null, new object[] { a });
            Ac(Encounters.TreasureMaps.CacheZdo(Encounters.TreasureMaps.Get(a.Id)) == zdoa, "t2173 and when the id points at another object");

            // The chest's Beacon range must match the tmap.beacon tunable within 0.01.
            bool beacons = froma.GetComponent<Beacon>() != null && Mathf.Abs(froma.GetComponent<Beacon>().m_range - Tunables.Of("tmap.beacon")) < 0.01f;
            Ac(beacons, $"the Wishbone hears a buried chest: range {froma.GetComponent<Beacon>()?.m_range}");

            // The server opens it as its own step.
            var opened = Encounters.TreasureMaps.ServerOpen(a.Id, mine, session);
            yield return W(ArenaBumpsMax);
            // Waits up to 3 seconds for the Beacon component to be removed after the server opens
            // the chest.
            for (float t = 0; t < 3f && froma.GetComponent<Beacon>() != null; t += 0.25f) yield return W(0.25f);
            Ac(froma.GetComponent<Beacon>() == null, "an opened chest is silent for the Wishbone");
            // State 2 on the record and at least 2 on the chest count as opened, and 3 is awaited
            // next as the reward stage.
            Ac(opened && Encounters.TreasureMaps.Get(a.Id).State == 2 && froma.StateNow >= 2, $"t2173 the server step opens it: ok {opened}, record state {Encounters.TreasureMaps.Get(a.Id).State}, chest state {froma.StateNow} (expected true, 2, >=2)");

            for (float t = 0; t < 15f && froma.StateNow != 3; t += 0.25f) yield return W(0.25f);
            Ac(froma.StateNow == 3, "t2173 and its reward comes out");

            // A spent map whose chest id is stale still opens its chest for the player who spent it.
            var b2 = Encounters.TreasureMaps.Get(b.Id);
            b2.State = 2;
            b2.By = mine;
            b2.Cache = new ZDOID(555, 123456);
            put.Invoke(null, new object[] { b2 });
            bool answered = Encounters.TreasureMaps.ServerOpen(b.Id, mine, session);
            yield return W(ArenaBumpsMax);
            Ac(answered && fromb.StateNow >= 2, $"t2173 a spent map's chest opens: ok {answered}, chest state {fromb.StateNow}");
            // The reward stage of chest b is awaited but not checked, so this wait only keeps the
            // coroutine from finishing too early.
            for (float t = 0; t < 15f && fromb.StateNow != 3; t += 0.25f) yield return W(0.25f);

            // Point each record back at its chest.
            foreach (var (id, zdo) in new[] { (a.Id, zdoa), (b.Id, zdob) })
            {
                var rec = Encounters.TreasureMaps.Get(id); rec.Cache = zdo.m_uid; put.Invoke(null, new object[] { rec });
            }
            Finish(p, recorded);
            ClearDropsNear(first, GbClear); ClearDropsNear(second, GbClear);
        }
    }
}
