/*
 * Logs self-test checks and runs scripted arena steps. Tasks1027b and the two food probes only
 * write what they find next to what is expected, and they count nothing. TasksItemsStep runs the
 * tuple list of steps in its listed order. Before each step it clears the player, empties the
 * rows, turns on god mode and moves the player to the arena. It resets acBad first and reports it
 * at the end, together with the errors gathered between ErrStart and ErrStop. Each step grants its
 * own rows and must set them back itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator Tasks1027b(Player p)
    {
        // t1656: Jotun Warrior/Witch drop-table entries in the chest tables — locked
        // before any jotun_killed key, unlocked after.
        bool key = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("jotun_killed");
        foreach (string jname in new[] { "JotunWarrior", "JotunWitch" })
        {
            // A missing scene, prefab or CharacterDrop becomes null through the chain and is
            // logged as "no prefab" instead of throwing.
            var drop = ZNetScene.instance?.GetPrefab(jname)?.GetComponent<CharacterDrop>();
            if (drop == null) { Line($"  t1656 {jname}: no prefab"); continue; }
            // Null entries and entries without a prefab are skipped. Each remaining drop is
            // checked against the DeepNorth chest tables.
            foreach (var e in drop.m_drops)
                if (e?.m_prefab != null)
                    Line($"  t1656 {jname} drop {e.m_prefab.name}: locked {WorldChests.Locked(Heightmap.Biome.DeepNorth, e.m_prefab.name)} (expected {!key} unless another unkeyed source)");
        }
        // t1638: the player stands at terrain plus the biome offset.
        Vector3 at = p.transform.position;
        // When no ground height is found, t1638 logs nothing at all.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground))
        {
            Heightmap hm = Heightmap.FindHeightmap(at);
            // With no heightmap the offset is 0, so the expected reference is bare terrain. For
            // example, terrain 31.20 with offset 1.50 should give a circle ref of 32.70.
            float off = hm != null ? hm.GetHeightOffset(at) : 0f;
            Line($"  t1638 at {at}: biome {hm?.GetBiome(at)}, terrain {ground:0.00}, offset {off:0.00}, circle ref {GroundSurface.At(at).Reference:0.00} (expected terrain+offset)");
        }

        // t1655: the monoliths' deferred snap has run — each reads terrain.
        foreach (var mono in UnityEngine.Object.FindObjectsByType<RuneMonolith>(FindObjectsSortMode.None))
        {
            Vector3 mp = mono.transform.position;
            // For example, y 40.10 over ground 40.00 passes the 0.2 window, while y 40.30 does
            // not.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(mp, out float mg))
                Line($"  t1655 monolith {Monoliths.KeyAt(mp)}: y {mp.y:0.00}, ground {mg:0.00} (expected within 0.2 after a few seconds)");
        }

        // t1640: the fist tool's gather, grown tier and caps.
        var row = Progress.Current?.Stats;
        // With no current progress the fist-tool line is skipped.
        if (row != null)
            Line($"  t1640 fist tool: gather {row.Has(Stat.UnarmedGather)}, grown tier {FistTool.Grown(row)}, capped by axe {FistTool.AxeCap} / pickaxe {FistTool.PickCap} on nature and buildings (fists1027 checks)");
        // The coroutine never yields a value, so all of it runs on the first MoveNext.
        yield break;
    }

    private static void FoodDropProbe(Player player, GameObject prefab, int amount, ItemDrop.ItemData template)
    {
        // This only logs what was scheduled. The template's food flag is read through
        // Crafting.Stamped with the "pt.food" key.
        Line($"  food bonus scheduled: prefab={prefab?.name}, amount={amount}, template food={Crafting.Stamped(template, "pt.food")}, pickupRange={player.m_autoPickupRange}");
    }

    private static IEnumerator TasksItemsStep(Player p)
    {
        ErrStart();
        acBad = 0;
        // RowsAlone is set here and stays true after the steps end.
        GemGrants.RowsAlone = true;
        foreach (var step in new (string name, Func<Player, IEnumerator> body)[]
        {
            ("t2191 eye portal after a new session", T2191Eye),
            ("t2193 mount attack from the controls", T2193Mount),
            ("t2197 sacrifice and living steel", T2197Steel)
        })
        {
            // Clearing first keeps one step's rows and items from carrying into the next. God mode
            // keeps arena damage from ending the run.
            Clear(p); Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);
            yield return Safe(step.name, step.body(p));
        }
        Rows(Array.Empty<Mod>());
        // acBad is reset to 0 above, so the tally covers only these three steps.
        Line("  tasksitems: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    // A shortest route from the root to the goal around jewel slots and portals,
    // listed from the goal back to the root.
    private static List<string> EyeRoadTo(string goal)
    {
        // prev maps each reached node to the node it was first found from. The null entry for root
        // ends the walk back.
        var prev = new Dictionary<string, string> { ["root"] = null };
        var queue = new Queue<string>();
        queue.Enqueue("root");
        // The search stops once the goal has a predecessor. An unreachable goal drains the queue
        // instead.
        while (queue.Count > 0 && !prev.ContainsKey(goal))
        {
            string cur = queue.Dequeue();
            // A node that is unknown or cannot be expanded is still reachable as a goal, but its
            // links are never followed.
            if (!Tree.Nodes.TryGetValue(cur, out Node table) || !TreeTraversal.CanExpand(cur)) continue;
            foreach (string nb0 in table.Links)
            {
                // Nodes already seen are never re-parented, so the first path found is shortest by
                // edge count. Jewel slots and portals never enter prev, so a goal of either kind
                // returns an empty list.
                if (prev.ContainsKey(nb0) || !Tree.Nodes.TryGetValue(nb0, out Node nb)
                    || JewelReveal.IsJewelSlot(nb) || nb.Size == NodeSize.Portal) continue;
                prev[nb0] = cur;
                queue.Enqueue(nb0);
            }
        }
        var road = new List<string>();
        if (!prev.ContainsKey(goal)) return road;
        // For example, root→a→b gives [b, a, root].
        for (string cur = goal; cur != null; cur = prev[cur]) road.Add(cur);
        return road;
    }

}
