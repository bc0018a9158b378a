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

    private static void FoodRewardProbe(InventoryGui __0, Player __1, int __2)
    {
        Recipe recipe = __0.m_craftRecipe;
        ItemDrop.ItemData.SharedData shared = recipe?.m_item?.m_itemData?.m_shared;
        // The sum covers every stack with the crafted item's shared name, held ones included. For
        // example, __2 = 3 and a recipe amount of 1 with one bonus unit give after = 5.
        int after = __1.GetInventory().GetAllItems()
            .Where(i => i.m_shared.m_name == shared?.m_name).Sum(i => i.m_stack);
        // Progress.Current is used without a null check, so the probe needs a loaded progress.
        Line($"  food reward probe: recipe={recipe?.name}, amount={recipe?.m_amount}, food={shared?.m_food}, count before={__2}, after={after}, extra={Progress.Current.Stats.Get(Stat.ExtraChance, Subjects.Of(Subject.Meal).Slotted())}");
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

    private static IEnumerator T2193Mount(Player p)
    {
        // A flat AnySaddle row at 1 lets the tamed beasts be ridden without a real saddle.
        Rows(new[] { new Mod(Stat.AnySaddle, 1f, false) { Form = Form.Flat } });
        yield return W(0.5f);
        foreach (string name in new[] { "Bjorn", "Wolf" })
        {
            // Forward is flattened so the beast appears 2.5 units ahead on level ground, facing
            // the player along -d.
            Vector3 d = p.transform.forward; d.y = 0f; d.Normalize();
            var beast = TrSpawn(name, p.transform.position + d * 2.5f, -d);
            if (beast == null) { Ac(false, "t2193 no " + name); continue; }
            beast.SetTamed(true);
            Calm(new List<Character> { beast });
            yield return W(0.5f);
            CraftSaddle.Ride(beast.GetComponent<Tameable>());
            // Polls for up to 3 s in 0.1 s steps and stops as soon as the player is seated.
            for (float t = 0f; t < 3f && !p.IsRiding(); t += 0.1f) yield return W(0.1f);
            Ac(p.IsRiding(), "t2193 " + name + ": seated by Any Saddle");
            // The beast is removed on failure so the next one spawns alone.
            if (!p.IsRiding()) { ZNetScene.instance.Destroy(beast.gameObject); continue; }

            // The attack button reaches the beast; the rider stays seated.
            CraftSaddle.LastStrike = false;
            // Attack and attack-hold are both pressed. Every other control is off.
            p.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false, false);
            yield return W(ArenaBumpsMax);
            Ac(p.IsRiding(), "t2193 " + name + ": the attack press leaves the rider seated");
            Ac(CraftSaddle.LastStrike,
                $"t2193 {name}: the press reaches the beast, attack started {CraftSaddle.LastStrike}, in attack {beast.InAttack()}, weapon {((Humanoid)beast).GetCurrentWeapon()?.m_shared.m_name ?? AgNone}");
            // Holding the button strikes again once the first attack is over.
            for (float t = 0f; t < 4f && beast.InAttack(); t += 0.1f) yield return W(0.1f);
            CraftSaddle.LastStrike = false;
            for (float t = 0f; t < 2.5f && !CraftSaddle.LastStrike && p.IsRiding(); t += 0.05f)
            {
                // This time only the hold flag is set, pressed again every 0.05 s for up to 2.5 s.
                // It stops early on a strike or a dismount.
                p.SetControls(Vector3.zero, false, true, false, false, false, false, false, false, false, false, false);
                yield return W(0.05f);
            }
            Ac(CraftSaddle.LastStrike && p.IsRiding(), $"t2193 {name}: holding the button strikes again, still seated {p.IsRiding()}");
            // And jump dismounts.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
            for (float t = 0f; t < 2f && p.IsRiding(); t += 0.1f) yield return W(0.1f);
            Ac(!p.IsRiding(), "t2193 " + name + ": jump dismounts");
            // Removing the beast each round lets the Wolf run start alone.
            ZNetScene.instance.Destroy(beast.gameObject);
            yield return W(ArenaBumpsMax);
        }
    }

    private static IEnumerator T2197Steel(Player p)
    {
        // The setting is turned off for the test and set back to this value near the end.
        bool vanillaWas = StarterStaves.VanillaSummons;                 // VanillaSummons toggle
        if (StarterStaves.VanillaSummonsSetting is not null) StarterStaves.VanillaSummonsSetting.Value = false;
        var host = new Mod(Stat.ForgeHost, 1f, false);
        // ForgeHost brings out the living weapon. The 400 flat eitr, the food recompute and
        // AddEitr(9999) fill eitr so casts are not blocked by cost.
        Rows(new[] { host, new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat } });
        yield return W(0.6f);
        Effects.RecomputeFood(p);
        p.AddEitr(9999f);
        // An iron sword, identified.
        Inventory inv = p.GetInventory();
        // The iron sword is added at quality 2 into the top row, four slots from the right edge.
        ItemDrop.ItemData sword = inv.AddItem("SwordIron", 1, 2, 0,
            p.GetPlayerID(), p.GetPlayerName(), new Vector2i(inv.GetWidth() - 4, 0), false);
        if (sword is null) { Ac(false, "t2197 no sword"); yield break; }
        // Removing the pt.unid key is what makes the sword identified.
        sword.m_customData.Remove("pt.unid");
        float t = 0f;
        // Waits up to 6 s for ForgeHost to report one living weapon.
        while (t < 6f && ForgeHost.AliveCount < 1) { yield return W(0.1f); t += 0.1f; }
        Ac(ForgeHost.AliveCount == 1, "t2197 a living weapon is out: " + ForgeHost.AliveCount);
        Character blade = ForgeHost.Slots[0].Blade;
        if (blade == null) { Ac(false, "t2197 no blade"); yield break; }
        // wear0 is the durability baseline that the refused attack must leave unchanged.
        float wear0 = sword.m_durability;

        // The player's own minion — mine, not a victim, not expendable.
        Ac(MinionSacrifice.Mine(blade, p) && !MinionSacrifice.Victim(blade, p) && !Minions.Expendable(blade),
            $"t2197 the weapon is the player's minion {MinionSacrifice.Mine(blade, p)}, not a victim {!MinionSacrifice.Victim(blade, p)}");
        // Alone with the weapon, nothing is to be sacrificed; a direct cast of it no-ops.
        Ac(MinionSacrifice.Weakest(p) == null, "t2197 alone with the weapon nobody is to be sacrificed: weakest " + (MinionSacrifice.Weakest(p)?.name ?? "none"));
        // Sacrifice returns false when it refuses.
        Ac(!MinionSacrifice.Sacrifice(p, blade), "t2197 a direct sacrifice of the weapon is refused");
        // The sacrifice needs someone to sacrifice: alone with the weapon the alternate
        // attack is refused and the weapon does nothing.
        ItemDrop.ItemData boneCall = Give(p, "PT_StaffBoneCall");
        p.EquipItem(boneCall);
        yield return W(ArenaFlat);
        // The true argument asks for the alternate (secondary) attack.
        bool started = p.StartAttack(null, true);
        yield return W(0.5f);
        // Mathf.Approximately allows float noise when durability is compared to wear0.
        Ac(!started && ForgeHost.Slots[0].Alive && Mathf.Approximately(sword.m_durability, wear0),
            $"t2197 no thrall: the alternate attack does not start ({started}), weapon alive {ForgeHost.Slots[0].Alive}, durability {wear0:0.#} -> {sword.m_durability:0.#}");

        // A thrall gets the staff going. The summon routes through StarterStaves.Summon.
        Vector3 d = p.transform.forward; d.y = 0f; d.Normalize();
        StarterStaves.Summon(p, StarterStaves.CallOf("PT_StaffBoneCall"), 1,
            p.transform.position + d * 3f + p.transform.right * 2f, out Character thrall, false, 1);
        yield return W(1.5f);
        if (thrall == null) { Ac(false, "t2197 no thrall summoned"); yield break; }
        // Durability is capped at 5, or left as it is if already lower. This gives the baseline
        // wear1.
        sword.m_durability = Mathf.Min(sword.m_durability, 5f);
        float wear1 = sword.m_durability;
        yield return W(ArenaBumpsMax);
        Ac(MinionSacrifice.Weakest(p) == thrall,
            $"t2197 with the weapon's health lowest ({blade.GetHealth():0.#} vs {thrall.GetHealth():0.#}) the thrall is picked: {MinionSacrifice.Weakest(p)?.name ?? "none"}");
        // The sacrifice: the thrall dies into the attack, the weapon keeps its health.
        started = p.StartAttack(null, true);
        // Waits up to 4 s. A thrall that is destroyed (null) or dead both end the wait.
        for (t = 0f; t < 4f && thrall != null && !thrall.IsDead(); t += 0.1f) yield return W(0.1f);
        yield return W(0.5f);
        Ac(started && (thrall == null || thrall.IsDead()),
            $"t2197 the sacrifice took the thrall: started {started}, gone {thrall == null || thrall.IsDead()}");
        // The 0.01 slack lets durability equal wear1 within float rounding.
        Ac(ForgeHost.Slots[0].Alive && sword.m_durability >= wear1 - 0.01f,
            $"t2197 the weapon lives through it: alive {ForgeHost.Slots[0].Alive}, durability {wear1:0.#} -> {sword.m_durability:0.#}");
        // Sets VanillaSummons back and empties the rows so the next step starts unchanged.
        if (StarterStaves.VanillaSummonsSetting is not null) StarterStaves.VanillaSummonsSetting.Value = vanillaWas;
        Rows(Array.Empty<Mod>());
        yield return W(0.5f);
    }

}
