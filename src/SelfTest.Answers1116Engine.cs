/*
 * Runs three in-game self-tests: a recipe is crafted twice through the GUI's private crafting
 * path, four spawned boars are killed and a weaving-rune drop sequence is replayed, and four
 * craft-tree nodes have their summed stats checked. The two coroutines report through Line and
 * AnDump, where each dump names the stat keys expected at that point. The node check passes or
 * fails through Ac. All three use helpers and the anTable field from the rest of the partial
 * SelfTest class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    /// <summary>
    /// Engine checks that no asserts file can reach: the craft trigger of a rune, the mix of
    /// skill-cooldown rows with forsaken power recovery and the room above zero, the ballista
    /// taking a bird when no creature is in sight, the ascension targets and the rain nodes.
    /// </summary>
    public static partial class SelfTest
    {
        // ---- rune of crafting, item 1116 §4 ----------------------------------------------------

        static IEnumerator AnCraftOne(Player p, string great)
        {
            // Takes the first recipe whose produced item prefab has exactly the given name.
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null
                                                                        && r.m_item.name == great);
            var gui = InventoryGui.instance;
            // Without a recipe or GUI the coroutine logs and stops before adding any materials.
            if (recipe == null || gui == null) { Line($"  ! recipe {great} or InventoryGui missing"); yield break; }
            Line("  recipe station is the runecarver table: " + RuneCarverTable.Is(recipe.m_craftingStation)
                 + ", needs " + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " x" + r.GetAmount(1))));
            foreach (var r in recipe.m_resources)
                p.GetInventory().AddItem(r.m_resItem.name, r.GetAmount(1) * 2, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            // Realtime waits keep the test running even if game time is paused.
            yield return new WaitForSecondsRealtime(0.3f);

            // Traverse reaches the GUI's private craft fields that DoCrafting reads.
            var gw = Traverse.Create(gui);
            for (var second = 0; second < 2; second++)
            {
                // DoCrafting refuses outside the crafting range — the scene keeps the player next
                // to the table or the check turns into a no-op.
                if (anTable != null && p.GetCurrentCraftingStation() != anTable) p.SetCraftingStation(anTable);
                // Recipe, upgrade item, multi-craft flag and variant are reset on each pass so
                // both crafts start from the same state.
                gw.Field("m_craftRecipe").SetValue(recipe);
                gw.Field("m_craftUpgradeItem").SetValue(null);
                gw.Field("m_multiCrafting").SetValue(false);
                gw.Field("m_craftVariant").SetValue(0);
                Line($"  before craft {second + 1}: requirements met {p.HaveRequirements(recipe, false, 1, 1)}, materials "
                     + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " "
                         + p.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name))));
                // DoCrafting is non-public, so it is invoked by reflection with the player as its
                // only argument.
                typeof(InventoryGui).GetMethod("DoCrafting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                    .Invoke(gui, new object[] { p });
                // Clears the recipe right after the craft so the GUI is not left holding it.
                gw.Field("m_craftRecipe").SetValue(null);
                yield return new WaitForSecondsRealtime(0.3f);
                Line($"  craft {second + 1}: {RuneStats.Short(great)} in the bag {p.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name)}");
                var what = RuneStats.Short(great);
                // The first craft expects first-craft and material keys, and the second expects
                // only the gap key.
                AnDump(second == 0
                    ? $"first craft of {what} (expected craft.{what}=1, craft.mat.*, craft.first.*, craft.wait.*.m5)"
                    : $"second craft (expected craft.gap.{what}.m5)");
            }
        }

        static IEnumerator AnKills(Player p)
        {
            // Snapshot taken before spawning so the log shows the change, expected to be +4.
            var before = RuneStats.Kills;
            var boars = Boars(p, 4, 2f, ArenaFlat);
            yield return new WaitForSecondsRealtime(1f);
            foreach (var c in boars)
            {
                if (c == null) continue;
                var hit = new HitData();
                // Damage far above a boar's health, so one hit kills.
                hit.m_damage.m_blunt = 99999f;
                hit.m_point = c.GetCenterPoint();
                // The player is set as attacker so the kill is credited to them.
                hit.SetAttacker(p);
                c.Damage(hit);
            }
            yield return new WaitForSecondsRealtime(2f);
            Line($"  kills counted {before} -> {RuneStats.Kills} (expected +4 if the loot system is on)");
            AnDump("four boars (expected loot.kill.creature.*)");

            // a weaving rune dropped, 30 kills, then dropped again
            RuneStats.Dropped("PT_RuneOfWeaving", 1);
            // Thirty direct Kill calls stand in for kills between the two weaving drops.
            for (var i = 0; i < 30; i++) RuneStats.Kill();
            RuneStats.Dropped("PT_RuneOfWeaving", 1);
            AnDump("weaving dropped, 30 kills, dropped again (expected rune.gap0.RuneOfWeaving.* or rune.gap.*, then rune.gap.RuneOfWeaving.k50, rune.gapk=30)");
        }

        static void Answers1116bRainNodes()
        {
            // Fails the test and stops if the craft tree cannot load.
            if (!CraftTree.Load()) { Ac(false, "t2318: no craft tree"); return; }
            var ids = new[] { "own663", "own664", "own665", "own666" };
            var stats = new StatSet();
            int found = 0; bool anyRain = false;
            // Scans the whole tree, not just the four ids, because any rain-reduction row left
            // anywhere fails the check.
            foreach (var n in CraftTree.SearchNodes.Values)
                if (n?.Mods != null && n.Mods.Any(m => m.Key == Stat.BuildRainReductionPct)) anyRain = true;
            int names = 0;
            foreach (var id in ids)
                if (CraftTree.SearchNodes.TryGetValue(id, out var n) && n?.Mods != null)
                {
                    found++;
                    // Sums every modifier of the found nodes into one StatSet.
                    stats.AddAll(n.Mods);
                    if (n.Name == "Building durability") names++;
                }
            var dur = stats.Get(Stat.BuildDurabilityPct);
            var rain = stats.Get(Stat.BuildRainReductionPct);
            // Durability must be 0.33 within 0.005, which is 0.15 plus three nodes of 0.06, and
            // rain must be exactly zero.
            Ac(found == 4 && !anyRain && Mathf.Abs(dur - 0.33f) < 0.005f && rain == 0f,
               $"t2318: rain nodes {found}/4 give building durability {dur:0.###} (0.15 + 3 x 0.06), rain {rain:0.###}, rain rows left in the craft tree: {anyRain}");
            Ac(names == 4, $"t2318: the four nodes are named Building durability ({names}/4)");
        }
    }
}
