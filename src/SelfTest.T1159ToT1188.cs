/*
 * Three coroutine test steps share one pattern: each starts error capture, counts failures, prints
 * one line per check with a FAIL mark when a check misses, and ends with a summary and the
 * captured errors. The first equips weapons with a socketed sigil and compares that weapon's
 * elemental damage, its tooltip and the character-wide bonus. The second places a crafting station
 * and a stocked chest, crafts a 'one of' fish recipe through the inventory UI, then turns every
 * chest option off and checks the recipe is no longer craftable. The third drives a fireplace's
 * fuel path by hand and, when the AutomaticFuel plugin is loaded, waits for it to fuel a fresh
 * fire on its own.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Each case pairs a weapon prefab with a sigil and the damage part it should raise; a
        /// missing weapon prefab is skipped without counting as a failure, while a failed socketing
        /// counts as one.
        /// </summary>
        private static IEnumerator T1159Step(Player p)
        {
            ErrStart();
            int fails = 0;
            (string prefab, string name, Subject subject, string part)[] cases =
            {
                ("MaceSilver", "PT_SigilOfFrost", Subject.Frost, "frost"),
                ("SwordIronFire", "PT_SigilOfFire", Subject.Fire, "fire"),
            };
            foreach (var c in cases)
            {
                // Each case starts from a cleared player so the previous weapon and sigil do not
                // carry into the baseline readings.
                Clear(p);
                Rows();
                yield return W(ArenaBumpsMax);
                var weapon = Give(p, c.prefab);
                if (weapon == null)
                {
                    Line("  t1159 " + c.prefab + ": no such item, skipped");
                    continue;
                }
                // Both baselines are read before socketing: the weapon's own damage for the part
                // and the character bonus for the same subject, which must stay put throughout.
                float before = WeaponDamage(weapon, c.part);
                float charBefore = CharacterBonus(c.subject);
                var sig = SgSocketed(p, c.prefab, c.name, 'r');
                if (sig == null)
                {
                    fails++;
                    continue;
                }
                yield return Wield(p, sig, 4f);
                yield return W(0.4f);
                // Damage is re-read from the socketed item returned by SgSocketed, not from the
                // original weapon.
                float after = WeaponDamage(sig, c.part);
                float charAfter = CharacterBonus(c.subject);
                var line = BossSigils.LineFor(c.name, BossSigils.Slot.Weapon);
                // Expected damage scales the baseline by the sigil's first power as a percent:
                // with before 40 and Power[0] 10, expected is 40 × 1.1 = 44. With no weapon line,
                // expected equals before, so any change fails.
                float expected = before * (1f + (line != null ? line.Power[0] / 100f : 0f));
                string tip = sig.GetTooltip(-1);
                // The tooltip counts as matching if it holds the damage rounded to a whole number
                // in either format; 43.6 is looked for as "44".
                bool inTip = tip.Contains(after.ToString("0")) || tip.Contains(Mathf.RoundToInt(after).ToString());
                // Unequipping before the last read shows whether the character bonus returns to,
                // and stays at, its starting value.
                p.UnequipItem(sig);
                yield return W(ArenaBumpsMax);
                float charUnwielded = CharacterBonus(c.subject);
                // A weapon without that element (before 0) fails; the weapon damage must land
                // within 0.05 of expected, while the character bonus must be the same worn, unworn
                // and at the start.
                bool ok = before > 0 && Mathf.Abs(after - expected) < 0.05f
                    && Mathf.Approximately(charBefore, charAfter)
                    && Mathf.Approximately(charBefore, charUnwielded) && inTip;
                if (!ok) fails++;
                Line($"  t1159 {c.prefab} + {c.name}: weapon {c.part} damage {before:0.##} -> {after:0.##}" +
                    $" (expected {expected:0.##}, +{(line != null ? line.Power[0] : 0f):0}%), in the tooltip {inTip}; " +
                    $"character {c.part} damage bonus {charBefore:0.###} -> worn {charAfter:0.###}" +
                    $" -> unequipped {charUnwielded:0.###} (expected unchanged); line '{(line != null ? BossSigils.Text(line, 1f, false) : "-")}'" + (ok ? "" : "  ! FAIL"));
            }
            Rows();
            Line("  t1159 local sigil damage: " + (fails == 0 ? "OK" : fails + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // A 'one of' recipe whose fish is not in the player's bag, but is in
        // a chest next to the crafting station, must be craftable while
        // crafting from chests is on. With that option off, the same player
        // with the same chest must not be able to craft it.
        private static IEnumerator T1186Step(Player p)
        {
            ErrStart();
            int fails = 0;
#pragma warning disable 0618
            // A recipe with an 'only one of these items' alternative.
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
                r != null && r.m_enabled && r.m_requireOnlyOneIngredient && r.m_craftingStation != null
                && r.m_resources.Any(q => q != null && q.m_resItem != null && q.m_resItem.name == "Fish1"));
            if (recipe == null)
            {
                Line("  ! t1186: no 'one of' recipe with Fish1 in this version");
                Line("  errors: " + ErrStop());
                yield break;
            }
            Clear(p);
            Rows(new Mod(Stat.CraftFromChests, 1, false));
            yield return W(ArenaBumpsMax);
            // Collects each distinct ingredient's shared item name so FishInBag can report whether
            // any alternative fish is in the bag, not only Fish1.
            var route = new List<string>();
            foreach (var q in recipe.m_resources)
            {
                if (q != null && q.m_resItem != null && !route.Contains(q.m_resItem.m_itemData.m_shared.m_name))
                {
                    route.Add(q.m_resItem.m_itemData.m_shared.m_name);
                }
            }
            var ingredients = route.ToArray();
            ArenaClean();
            // The recipe's own station is spawned fresh from ZNetScene by prefab name, two units
            // ahead of the player on the ground height so it is not buried or floating.
            string stationPrefab = Utils.GetPrefabName(recipe.m_craftingStation.gameObject);
            var spawn = ZNetScene.instance.GetPrefab(stationPrefab);
            Vector3 spot = p.transform.position + p.transform.forward * 2f;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            var station = UnityEngine.Object.Instantiate(spawn, spot, Quaternion.identity);
            // The chest sits 1.5 units to the player's right of the station so it is near the
            // table.
            var chestGo = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("piece_chest_wood"),
                spot + p.transform.right * 1.5f, Quaternion.identity);
            yield return W(1f);
            var table = station.GetComponentInChildren<CraftingStation>();
            var chest = chestGo.GetComponent<Container>();
            // The Fish1 requirement is looked up again to read its display name and the amount
            // counted later.
            var need = recipe.m_resources.First(q => q.m_resItem.name == "Fish1");
            string fishName = need.m_resItem.m_itemData.m_shared.m_name;
            // Four Fish1 go into the chest in two stacks, three at quality 1 and one at quality 2,
            // and none go in the bag; with a recipe needing one fish the chest should hold 3 after
            // crafting, the figure the later off check prints as expected.
            chest.GetInventory().AddItem("Fish1", 3, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            chest.GetInventory().AddItem("Fish1", 1, 2, 0, p.GetPlayerID(), p.GetPlayerName());
            chest.Save();
            p.SetCraftingStation(table);
            yield return W(ArenaFlat);
            // The fish cost at quality level 1; the chest must drop by exactly this many.
            int needNeed = need.GetAmount(1);
            int chestBefore = chest.GetInventory().CountItems(fishName);
            int bagBefore = p.GetInventory().CountItems(fishName);
            Line("    recipe fish in the bag before: " + FishInBag(p, ingredients) + " (expected none)");
            string resultName = recipe.m_item.m_itemData.m_shared.m_name;
            int resultBefore = p.GetInventory().CountItems(resultName);
            p.SetCraftingStation(table);
            bool beds = p.GetCurrentCraftingStation() == table;
            // HaveRequirementItems is called by name through Traverse so the item check can be
            // reported separately from the full HaveRequirements result.
            bool onChests = Traverse.Create(p).Method("HaveRequirementItems", recipe, false, 1, 1).GetValue<bool>();
            bool craftable = p.HaveRequirements(recipe, false, 1, 1);
            var gui = InventoryGui.instance;
            // The inventory UI is primed with the recipe, no upgrade target and single crafting so
            // DoCrafting runs the game's normal crafting path for exactly one item.
            gui.m_craftRecipe = recipe;
            gui.m_craftUpgradeItem = null;
            gui.m_multiCrafting = false;
            if (p.GetCurrentCraftingStation() != table) p.SetCraftingStation(table);
            Traverse.Create(gui).Method("DoCrafting", p).GetValue();
            yield return W(0.5f);
            int chestAfter = chest.GetInventory().CountItems(fishName);
            int bagAfter = p.GetInventory().CountItems(fishName);
            int resultAfter = p.GetInventory().CountItems(resultName);
            // Passing needs all three checks true, the chest short by exactly the cost, the bag's
            // fish untouched and at least one more result item.
            bool pass = beds && onChests && craftable
                && chestAfter == chestBefore - needNeed && bagAfter == bagBefore
                && resultAfter > resultBefore;
            if (!pass) fails++;
            Line($"  t1186 '{recipe.name}' at {table?.m_name} (one of, needs {needNeed} {fishName}): fish only in the chest - at station {beds}, items {onChests}, craftable {craftable}; " +
                $"chest fish {chestBefore} -> {chestAfter}, bag fish {bagBefore} -> {bagAfter}, result {resultName} {resultBefore} -> {resultAfter} (expected True, True, True; chest -{needNeed}, bag unchanged, result up)" + (pass ? "" : "  ! FAIL"));
            // Every chest-related stat is switched off, not only CraftFromChests, so no other
            // chest option can still supply the fish.
            var offStats = new[] { Stat.CraftFromChests, Stat.ChestsAmmo, Stat.ChestsCooking, Stat.ChestsBrewing,
                Stat.ChestsWeapons, Stat.ChestsArmor, Stat.ChestsBuilding };
            Rows(offStats.Select(Off).ToArray());
            yield return W(ArenaBumpsMax);
            p.SetCraftingStation(table);
            // Lists each of these stats as on or off from Progress.Current for the report line.
            string offState = string.Join(AgComma, offStats.Select(st => $"{st} " + (Progress.Current.Stats.Has(st) ? "on" : "off")).ToArray());
            bool chestsOn = CraftAttributes.ChestsFor(recipe);
            ArenaClean();
            int bagAfterOff = p.GetInventory().CountItems(fishName);
            int onlyChest = chest.GetInventory().CountItems(fishName);
            string anyFish = FishInBag(p, ingredients);
            // Only this HaveRequirements result decides the off check; the remaining readings in
            // this block are printed for diagnosis.
            bool perfectly = p.HaveRequirements(recipe, false, 1, 1);
            bool ok = Traverse.Create(p).Method("HaveRequirementItems", recipe, false, 1, 1).GetValue<bool>();
            // Finds the four-argument HaveRequirements overload by its parameter types, so
            // DescribePatches reports the patches on that exact method.
            var cost = AccessTools.Method(typeof(Player), "HaveRequirements",
                new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) });
            var items = AccessTools.Method(typeof(Player), "HaveRequirementItems");
            Line($"    no-cost: NoCostCheat {p.NoCostCheat()}, m_noPlacementCost {p.m_noPlacementCost}, world no craft cost {ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)}; " +
                $"HaveRequirementItems {ok}; patched HaveRequirements by [{DescribePatches(cost)}], HaveRequirementItems by [{DescribePatches(items)}]");
            if (perfectly) fails++;
            Line($"  t1186 without crafting from chests: [{offState}], chests for this recipe {chestsOn}, bag fish {bagAfterOff}, any recipe fish in the bag: {anyFish}, chest fish {onlyChest}, craftable {perfectly} " +
                $"(expected all off, False, 0, none, 3, False)" + (perfectly ? "  ! FAIL" : ""));
            // Clears the UI recipe and the station before destroying both spawned objects, so
            // neither the UI nor the player keeps them after they are gone.
            gui.m_craftRecipe = null;
            p.SetCraftingStation(null);
            ZNetScene.instance.Destroy(chestGo);
            ZNetScene.instance.Destroy(station);
            Line("  t1186 fish from chests: " + (fails == 0 ? "OK" : fails + " problem(s)"));
            Line("  errors: " + ErrStop());
#pragma warning restore 0618
        }

        // The AutomaticFuel mod, if it is installed, fuels a fireplace from a
        // nearby chest with RPC_AddFuel, RemoveItem, Container.Save and
        // Inventory.Changed. Our UpdateFireplace finalizer, run without its
        // prefix, must leave the seconds per fuel alone, and those calls must
        // move fuel from the chest into the fire.
        private static IEnumerator T1188Step(Player p)
        {
            ErrStart();
            int fails = 0;
            var made = new List<GameObject>();
            // The fire pit is spawned three units ahead on the ground; everything spawned is
            // collected in made for removal at the end.
            var pit = SpawnBossPiece("fire_pit", OnGround(p.transform.position + p.transform.forward * 3f), ref p);
            made.Add(pit);
            yield return W(0.6f);
            var fire = pit.GetComponent<Fireplace>();
            float sec = fire.m_secPerFuel;
            // The finalizer is found by the nested type's name; if the type or method is absent,
            // have stays null and the check fails.
            var t = AccessTools.TypeByName("PassiveTree.CraftAttributes+Fireplace_Update");
            var have = t != null ? AccessTools.Method(t, "Finalizer") : null;
            if (have != null)
            {
                // Passing default(Borrowed) gives the finalizer the state it would get if its
                // prefix never ran.
                have.Invoke(null, new object[] { fire, default(Borrowed) });
            }
            bool safe = have != null && Mathf.Approximately(fire.m_secPerFuel, sec) && fire.m_secPerFuel > 0;
            if (!safe) fails++;
            Line($"  t1188 our UpdateFireplace finalizer without its prefix: seconds per fuel {sec:0.#} -> {fire.m_secPerFuel:0.#} (expected unchanged, above 0)" + (safe ? "" : "  ! FAIL"));
            var zn = fire.GetComponent<ZNetView>();
            // Fuel is zeroed in the ZDO so the three additions start from an empty fire.
            zn.GetZDO().Set(ZDOVars.s_fuel, 0f);
            var chestGo = SpawnBossPiece("piece_chest_wood", OnGround(pit.transform.position + Vector3.right * 2f), ref p);
            made.Add(chestGo);
            yield return W(0.6f);
            var chest = chestGo.GetComponent<Container>();
            string fuel = fire.m_fuelItem.m_itemData.m_shared.m_name;
            chest.GetInventory().AddItem(fire.m_fuelItem.gameObject.name, 10, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            // Container.Save is invoked by reflection after stocking ten fuel items, as the
            // auto-fuel calls would.
            AccessTools.Method(typeof(Container), "Save").Invoke(chest, null);
            // GetFloat returns -1 if no fuel value is stored, which would still read as lower than
            // any added fuel.
            float fuelBefore = zn.GetZDO().GetFloat(ZDOVars.s_fuel, -1f);
            int chestBefore = chest.GetInventory().CountItems(fuel);
            // Each round mirrors one fuelling: add fuel by RPC, take one item from the chest, save
            // it and raise Inventory.Changed with both flags false.
            for (int i = 0; i < 3; i++)
            {
                zn.InvokeRPC("RPC_AddFuel");
                chest.GetInventory().RemoveItem(fuel, 1);
                AccessTools.Method(typeof(Container), "Save").Invoke(chest, null);
                AccessTools.Method(typeof(Inventory), "Changed").Invoke(chest.GetInventory(), new object[] { false, false });
            }
            yield return W(2f);
            float fuelAfter = zn.GetZDO().GetFloat(ZDOVars.s_fuel, -1f);
            int chestAfter = chest.GetInventory().CountItems(fuel);
            // Loading the container back from its saved data shows whether the three removals were
            // saved: chestSaved must equal chestAfter.
            AccessTools.Method(typeof(Container), "Load").Invoke(chest, null);
            int chestSaved = chest.GetInventory().CountItems(fuel);
            bool burning = fire.IsBurning();
            // Ten fuel items give chestBefore 10, so chestAfter must be 7, the fire must hold more
            // fuel and be burning, and seconds per fuel must stay above 0.
            bool works = fuelAfter > fuelBefore && chestAfter == chestBefore - 3 && chestSaved == chestAfter && burning && fire.m_secPerFuel > 0;
            if (!works) fails++;
            Line($"  t1188 AutomaticFuel's calls (RPC_AddFuel, RemoveItem, Save, Changed) x3: fire fuel {fuelBefore:0.#} -> {fuelAfter:0.#}, chest {chestBefore} -> {chestAfter}, saved {chestSaved}, burning {burning} (expected up, -3, same, True)" + (works ? "" : "  ! FAIL"));
            // The plugin is detected by any loaded plugin key containing "AutomaticFuel"; without
            // it the real-mod part is only reported as skipped, not failed.
            bool installed = BepInEx.Bootstrap.Chainloader.PluginInfos.Keys.Any(k => k.Contains("AutomaticFuel"));
            if (installed)
            {
                // A second, empty fire pit sits four units to the left with a chest 1.5 units to
                // its right, so the plugin has fresh objects to fuel.
                var dying = SpawnBossPiece("fire_pit", OnGround(p.transform.position + p.transform.forward * 3f + Vector3.left * 4f), ref p);
                made.Add(dying);
                var unlit = SpawnBossPiece("piece_chest_wood", OnGround(dying.transform.position + Vector3.right * 1.5f), ref p);
                made.Add(unlit);
                yield return W(0.6f);
                var dyingFire = dying.GetComponent<Fireplace>();
                var dyingZn = dyingFire.GetComponent<ZNetView>();
                dyingZn.GetZDO().Set(ZDOVars.s_fuel, 0f);
                var unlitUnlit = unlit.GetComponent<Container>();
                unlitUnlit.GetInventory().AddItem(dyingFire.m_fuelItem.gameObject.name, 10, 1, 0, p.GetPlayerID(), p.GetPlayerName());
                AccessTools.Method(typeof(Container), "Save").Invoke(unlitUnlit, null);
                // Six seconds lets the plugin fuel the fire by itself; nothing in this block adds
                // fuel.
                yield return W(6f);
                float nowFuel = dyingZn.GetZDO().GetFloat(ZDOVars.s_fuel, -1f);
                int nowCount = unlitUnlit.GetInventory().CountItems(dyingFire.m_fuelItem.m_itemData.m_shared.m_name);
                // Some fuel in the fire, fewer than ten items left in the chest and a burning fire
                // together show the plugin moved fuel.
                bool moved = nowFuel > 0 && nowCount < 10 && dyingFire.IsBurning();
                if (!moved) fails++;
                Line($"  t1188 real AutomaticFuel: new fire_pit fuel 0 -> {nowFuel:0.#}, chest wood 10 -> {nowCount}, burning {dyingFire.IsBurning()} (expected above 0, fewer, True)" + (moved ? "" : "  ! FAIL"));
            }
            else
            {
                Line("  t1188 AutomaticFuel not installed in this game: real-mod check skipped");
            }
            // Already destroyed objects compare equal to null in Unity, so only the ones still
            // present are removed.
            foreach (var o in made)
            {
                if (o != null) ZNetScene.instance.Destroy(o);
            }
            Line("  t1188 fires with fuel mods: " + (fails == 0 ? "OK" : fails + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
