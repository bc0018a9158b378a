/*
 * Three coroutine self-tests run against a player. Each one opens an error capture with ErrStart,
 * yields short waits so game state can settle, counts failed checks in a local tally, prints
 * result lines through Line, and closes with the captured errors from ErrStop. The sigil test
 * compares a plain weapon with a sigil-socketed copy of it. The fish test places a crafting
 * station and a chest, then crafts a "one of" recipe whose fish sit only in the chest, first with
 * crafting from chests on and then with every chest stat off. The fire test checks a fireplace
 * finalizer, replays an outside mod's fuel calls against a chest, and runs the real mod if it is
 * loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Measures the named damage part on a plain copy first so the sigil's share can be
        /// isolated. The expected value is before times (1 + Power[0]/100), so a plain 50 with
        /// Power[0] of 20 should read 60, within 0.05.
        /// </summary>
        private static IEnumerator SigilDamage(Player p)
        {
            ErrStart();
            int bad = 0;
            // Each case gives a weapon prefab, the sigil to socket, the Subject whose
            // character-wide bonus must not move, and the part word passed to WeaponPartDamage.
            var cases = new (string Item, string Sigil, Subject SigilSubject, string PartWord)[]
            {
                ("MaceSilver", "PT_SigilOfFrost", Subject.Frost, "frost"),
                ("SwordIronFire", "PT_SigilOfFire", Subject.Fire, "fire"),
            };
            foreach (var (item, sigil, subject, part) in cases)
            {
                // Resets the player and clears all mod rows before each case, so an item or mod
                // left by the previous case cannot change this measurement.
                Clear(p);
                Rows(Array.Empty<Mod>());
                yield return W(0.3f);
                ItemDrop.ItemData plain = Give(p, item);
                // A prefab missing from this game is reported and skipped without counting as a
                // failure.
                if (plain == null)
                {
                    Line("  t1159 " + item + ": no such item, skipped");
                    continue;
                }
                float before = WeaponPartDamage(plain, part);
                float bonusBefore = DamageBonus(subject);
                ItemDrop.ItemData weapon = SgSocketed(p, item, sigil, 'r');
                // A failed socketing counts as a problem, but no detail line is printed for it.
                if (weapon == null)
                {
                    bad++;
                    continue;
                }
                // The waits after wielding let equip effects apply before damage and bonuses are
                // read again.
                yield return Wield(p, weapon, 4f);
                yield return W(0.4f);
                float after = WeaponPartDamage(weapon, part);
                float bonusWorn = DamageBonus(subject);
                BossSigils.Line line = BossSigils.LineFor(sigil, BossSigils.Slot.Weapon);
                // When no sigil line is found, expected equals before, so the case passes only if
                // the damage did not change.
                float expected = before * (1f + (line != null ? line.Power[0] / 100f : 0f));
                string tooltip = weapon.GetTooltip(-1);
                // Both spellings are accepted because they can round differently. A value of 62.5
                // formats as "63" with "0", while Mathf.RoundToInt rounds half to even and gives
                // 62.
                bool inTooltip = tooltip.Contains(after.ToString("0")) || tooltip.Contains(Mathf.RoundToInt(after).ToString());
                p.UnequipItem(weapon, true);
                yield return W(0.3f);
                float bonusAfter = DamageBonus(subject);
                // The weapon must start with damage of that part, must reach the expected value,
                // and must appear in the tooltip. The character bonus must read the same before,
                // while worn and after unequipping, so the sigil changes only the weapon's own
                // damage.
                bool ok = (before > 0f && Mathf.Abs(after - expected) < 0.05f && Mathf.Approximately(bonusBefore, bonusWorn) && Mathf.Approximately(bonusBefore, bonusAfter)) & inTooltip;
                if (!ok)
                    bad++;
                Line(string.Format("  t1159 {0} + {1}: weapon {2} damage {3:0.##} -> {4:0.##} (expected {5:0.##}, +{6:0}%), in the tooltip {7}; ",
                        new object[] { item, sigil, part, before, after, expected, line != null ? line.Power[0] : 0f, inTooltip })
                    + string.Format("character {0} damage bonus {1:0.###} -> worn {2:0.###} -> unequipped {3:0.###} (expected unchanged); line '{4}'{5}",
                        new object[] { part, bonusBefore, bonusWorn, bonusAfter, line != null ? BossSigils.Text(line, 1f, false) : "-", ok ? "" : "  ! FAIL" }));
            }
            // Leaves no mod rows active for the tests that run after this one.
            Rows(Array.Empty<Mod>());
            Line("  t1159 local sigil damage: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator FishFromChests(Player p)
        {
            ErrStart();
            int bad = 0;
            // Picks the first enabled recipe that needs only one of its ingredients, has a
            // crafting station and lists Fish1. If none exists, the test reports this, still
            // closes the error capture and ends early.
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
                r != null && r.m_enabled && r.m_requireOnlyOneIngredient && r.m_craftingStation != null
                && r.m_resources.Any(q => q?.m_resItem != null && q.m_resItem.name == "Fish1"));
            if (recipe == null)
            {
                Line("  ! t1186: no 'one of' recipe with Fish1 in this version");
                Line("  errors: " + ErrStop());
                yield break;
            }
            Clear(p);
            Rows(new[] { new Mod(Stat.CraftFromChests, 1f, false) });
            yield return W(0.3f);

            // The distinct display names of all ingredients are removed from the bag, so the craft
            // cannot take an alternative ingredient from the bag instead of the chest.
            string[] ingredients = recipe.m_resources
                .Where(q => q?.m_resItem != null)
                .Select(q => q.m_resItem.m_itemData.m_shared.m_name)
                .Distinct()
                .ToArray();
            ClearIngredients(p, ingredients);
            // The station comes from the scene prefab named after the recipe's station. It is
            // placed 2 m ahead on the ground, and the chest goes 1.5 m to its right.
            GameObject stationPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(recipe.m_craftingStation.gameObject));
            Vector3 at = p.transform.position + p.transform.forward * 2f;
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject stationObject = UnityEngine.Object.Instantiate(stationPrefab, at, Quaternion.identity);
            GameObject chestObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at + p.transform.right * 1.5f, Quaternion.identity);
            yield return W(1f);

            CraftingStation station = stationObject.GetComponentInChildren<CraftingStation>();
            Container chest = chestObject.GetComponent<Container>();
            Piece.Requirement fishRequirement = recipe.m_resources.First(q => q.m_resItem.name == "Fish1");
            string fishName = fishRequirement.m_resItem.m_itemData.m_shared.m_name;
            // Fish1 is added as two stacks of different quality. Quality -1 in the later counts
            // matches both stacks.
            chest.GetInventory().AddItem("Fish1", 3, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            chest.GetInventory().AddItem("Fish1", 1, 2, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            chest.Save();
            p.SetCraftingStation(station);
            yield return W(ArenaFlat);

            // Success means the chest lost exactly this quality-1 amount while the bag count
            // stayed the same.
            int needed = fishRequirement.GetAmount(1);
            int chestBefore = chest.GetInventory().CountItems(fishName, -1, true);
            int bagBefore = p.GetInventory().CountItems(fishName, -1, true);
            Line("    recipe fish in the bag before: " + IngredientsInBag(p, ingredients) + " (expected none)");
            string resultName = recipe.m_item.m_itemData.m_shared.m_name;
            int resultBefore = p.GetInventory().CountItems(resultName, -1, true);
            p.SetCraftingStation(station);
            bool atStation = p.GetCurrentCraftingStation() == station;
            // HaveRequirementItems is reached through Traverse with the same arguments as the
            // public HaveRequirements call, so both checks report on one situation.
            bool haveItems = Traverse.Create(p).Method("HaveRequirementItems", new object[] { recipe, false, 1, 1 }).GetValue<bool>();
            bool craftable = p.HaveRequirements(recipe, false, 1, 1);
            InventoryGui gui = InventoryGui.instance;
            // These fields make DoCrafting craft this recipe once, with no upgrade item and no
            // multi-crafting. The station is set again in case something cleared it after the
            // waits.
            gui.m_craftRecipe = recipe;
            gui.m_craftUpgradeItem = null;
            gui.m_multiCrafting = false;
            if (p.GetCurrentCraftingStation() != station)
                p.SetCraftingStation(station);
            Traverse.Create(gui).Method("DoCrafting", new object[] { p }).GetValue();
            yield return W(0.5f);

            int chestAfter = chest.GetInventory().CountItems(fishName, -1, true);
            int bagAfter = p.GetInventory().CountItems(fishName, -1, true);
            int resultAfter = p.GetInventory().CountItems(resultName, -1, true);
            // Reaching the station, having the items and passing the craftable check are all
            // required along with the counts, so a craft that ran for another reason still fails.
            bool ok = atStation & haveItems & craftable && chestAfter == chestBefore - needed && bagAfter == bagBefore && resultAfter > resultBefore;
            if (!ok)
                bad++;
            Line(string.Format("  t1186 '{0}' at {1} (one of, needs {2} {3}): fish only in the chest - at station {4}, items {5}, craftable {6}; ",
                    new object[] { recipe.name, station?.m_name, needed, fishName, atStation, haveItems, craftable })
                + string.Format("chest fish {0} -> {1}, bag fish {2} -> {3}, result {4} {5} -> {6} ",
                    new object[] { chestBefore, chestAfter, bagBefore, bagAfter, resultName, resultBefore, resultAfter })
                + string.Format("(expected True, True, True; chest -{0}, bag unchanged, result up){1}", needed, ok ? "" : "  ! FAIL"));

            // Every chest-related stat is switched off. The recipe must then be uncraftable,
            // because its fish are only in the chest.
            Stat[] chestStats = { Stat.CraftFromChests, Stat.ChestsAmmo, Stat.ChestsCooking, Stat.ChestsBrewing, Stat.ChestsWeapons, Stat.ChestsArmor, Stat.ChestsBuilding };
            Rows(chestStats.Select<Stat, Mod>(Off).ToArray());
            yield return W(0.3f);

            p.SetCraftingStation(station);
            string states = string.Join(AgComma, chestStats.Select(st => st + " " + (Progress.Current.Stats.Has(st) ? "on" : "off")).ToArray());
            bool chestsFor = CraftAttributes.ChestsFor(recipe);
            ClearIngredients(p, ingredients);
            int bagFish = p.GetInventory().CountItems(fishName, -1, true);
            int chestFish = chest.GetInventory().CountItems(fishName, -1, true);
            string inBag = IngredientsInBag(p, ingredients);
            bool craftableOff = p.HaveRequirements(recipe, false, 1, 1);
            bool haveItemsOff = Traverse.Create(p).Method("HaveRequirementItems", new object[] { recipe, false, 1, 1 }).GetValue<bool>();
            // The no-cost settings and the Harmony owners of both requirement methods are printed
            // to explain a wrong "craftable" result. Only craftableOff counts toward the tally.
            MethodInfo haveRequirements = AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
            MethodInfo haveRequirementItems = AccessTools.Method(typeof(Player), "HaveRequirementItems");
            Line(string.Format("    no-cost: NoCostCheat {0}, m_noPlacementCost {1}, world no craft cost {2}; ",
                    p.NoCostCheat(), p.m_noPlacementCost, ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
                + string.Format("HaveRequirementItems {0}; patched HaveRequirements by [{1}], HaveRequirementItems by [{2}]",
                    haveItemsOff, PatchOwners(haveRequirements), PatchOwners(haveRequirementItems)));
            if (craftableOff)
                bad++;
            Line(string.Format("  t1186 without crafting from chests: [{0}], chests for this recipe {1}, bag fish {2}, any recipe fish in the bag: {3}, chest fish {4}, craftable {5} ",
                    new object[] { states, chestsFor, bagFish, inBag, chestFish, craftableOff })
                + "(expected all off, False, 0, none, 3, False)" + (craftableOff ? "  ! FAIL" : ""));

            // Clears the GUI recipe and the station link before the placed objects are destroyed.
            gui.m_craftRecipe = null;
            p.SetCraftingStation(null);
            ZNetScene.instance.Destroy(chestObject);
            ZNetScene.instance.Destroy(stationObject);
            Line("  t1186 fish from chests: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator FiresUseFuelMods(Player p)
        {
            ErrStart();
            int bad = 0;
            List<GameObject> spawned = new List<GameObject>();
            GameObject fireObject = Place("fire_pit", OnGround(p.transform.position + p.transform.forward * 3f), p);
            spawned.Add(fireObject);
            yield return W(0.6f);

            Fireplace fire = fireObject.GetComponent<Fireplace>();
            float secPerFuel = fire.m_secPerFuel;
            // The patch type is found by name. If the type or its finalizer is missing, kept is
            // false and counts as a problem.
            Type patch = AccessTools.TypeByName("PassiveTree.CraftAttributes+Fireplace_Update");
            MethodInfo finalizer = patch != null ? AccessTools.Method(patch, "Finalizer") : null;
            if (finalizer != null)
                finalizer.Invoke(null, new object[] { fire, default(Borrowed) });
            bool kept = finalizer != null && Mathf.Approximately(fire.m_secPerFuel, secPerFuel) && fire.m_secPerFuel > 0f;
            if (!kept)
                bad++;
            Line(string.Format("  t1188 our UpdateFireplace finalizer without its prefix: seconds per fuel {0:0.#} -> {1:0.#} (expected unchanged, above 0){2}",
                secPerFuel, fire.m_secPerFuel, kept ? "" : "  ! FAIL"));
            ZNetView fireView = fire.GetComponent<ZNetView>();
            // The fuel is zeroed so that any fuel added later shows up as an increase.
            fireView.GetZDO().Set(ZDOVars.s_fuel, 0f);
            GameObject chestObject = Place("piece_chest_wood", OnGround(fireObject.transform.position + Vector3.right * 2f), p);
            spawned.Add(chestObject);
            yield return W(0.6f);

            Container chest = chestObject.GetComponent<Container>();
            string fuelName = fire.m_fuelItem.m_itemData.m_shared.m_name;
            chest.GetInventory().AddItem(fire.m_fuelItem.gameObject.name, 10, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
            AccessTools.Method(typeof(Container), "Save").Invoke(chest, null);
            float fuelBefore = fireView.GetZDO().GetFloat(ZDOVars.s_fuel, -1f);
            int chestBefore = chest.GetInventory().CountItems(fuelName, -1, true);
            // Each pass replays one fuel unit of the other mod's sequence: add fuel by RPC, remove
            // one item from the chest, save, and raise Changed. Three passes should take 10 items
            // down to 7.
            for (int i = 0; i < 3; i++)
            {
                fireView.InvokeRPC("RPC_AddFuel");
                chest.GetInventory().RemoveItem(fuelName, 1, -1, true);
                AccessTools.Method(typeof(Container), "Save").Invoke(chest, null);
                AccessTools.Method(typeof(Inventory), "Changed").Invoke(chest.GetInventory(), new object[] { false, false });
            }
            yield return W(2f);

            float fuelAfter = fireView.GetZDO().GetFloat(ZDOVars.s_fuel, -1f);
            int chestAfter = chest.GetInventory().CountItems(fuelName, -1, true);
            // Load reads back the saved inventory. A count equal to chestAfter shows that the
            // removals were persisted, not just held in memory.
            AccessTools.Method(typeof(Container), "Load").Invoke(chest, null);
            int chestSaved = chest.GetInventory().CountItems(fuelName, -1, true);
            bool burning = fire.IsBurning();
            // Fuel must rise, the chest must drop by exactly three and match its saved copy, and
            // the fire must burn with a positive time per fuel.
            bool ok = (fuelAfter > fuelBefore && chestAfter == chestBefore - 3 && chestSaved == chestAfter) & burning && fire.m_secPerFuel > 0f;
            if (!ok)
                bad++;
            Line(string.Format("  t1188 AutomaticFuel's calls (RPC_AddFuel, RemoveItem, Save, Changed) x3: fire fuel {0:0.#} -> {1:0.#}, chest {2} -> {3}, saved {4}, burning {5} (expected up, -3, same, True){6}",
                new object[] { fuelBefore, fuelAfter, chestBefore, chestAfter, chestSaved, burning, ok ? "" : "  ! FAIL" }));

            // Runs only when a loaded plugin's key contains "AutomaticFuel". A fresh pit 4 m to
            // the left and its chest are left for 6 s so the mod can refuel on its own.
            if (Chainloader.PluginInfos.Keys.Any(k => k.Contains("AutomaticFuel")))
            {
                GameObject realFireObject = Place("fire_pit", OnGround(p.transform.position + p.transform.forward * 3f + Vector3.left * 4f), p);
                spawned.Add(realFireObject);
                GameObject realChestObject = Place("piece_chest_wood", OnGround(realFireObject.transform.position + Vector3.right * 1.5f), p);
                spawned.Add(realChestObject);
                yield return W(0.6f);

                Fireplace realFire = realFireObject.GetComponent<Fireplace>();
                ZNetView realView = realFire.GetComponent<ZNetView>();
                realView.GetZDO().Set(ZDOVars.s_fuel, 0f);
                Container realChest = realChestObject.GetComponent<Container>();
                realChest.GetInventory().AddItem(realFire.m_fuelItem.gameObject.name, 10, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                AccessTools.Method(typeof(Container), "Save").Invoke(realChest, null);
                yield return W(6f);

                float realFuel = realView.GetZDO().GetFloat(ZDOVars.s_fuel, -1f);
                int realWood = realChest.GetInventory().CountItems(realFire.m_fuelItem.m_itemData.m_shared.m_name, -1, true);
                // The real mod passes if the fire gained fuel, the chest holds fewer than the 10
                // items added, and the fire is burning.
                bool realOk = realFuel > 0f && realWood < 10 && realFire.IsBurning();
                if (!realOk)
                    bad++;
                Line(string.Format("  t1188 real AutomaticFuel: new fire_pit fuel 0 -> {0:0.#}, chest wood 10 -> {1}, burning {2} (expected above 0, fewer, True){3}",
                    new object[] { realFuel, realWood, realFire.IsBurning(), realOk ? "" : "  ! FAIL" }));
            }
            else
            {
                Line("  t1188 AutomaticFuel not installed in this game: real-mod check skipped");
            }

            // Every placed object is destroyed, including the real-mod pair when it was created.
            // Entries already gone are skipped.
            foreach (GameObject go in spawned)
            {
                if (go != null)
                    ZNetScene.instance.Destroy(go);
            }
            Line("  t1188 fires with fuel mods: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
