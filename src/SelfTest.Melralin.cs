using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Jewels and jewellery: every jewel base's rolled implicits, its
    /// tooltip lines and the stats it adds once socketed; the item level
    /// a creature drop stores and shows; and white gear carrying no
    /// envelope while showing its item level.
    /// </summary>
    private static IEnumerator MelralinSelfTest(Player p)
    {
        // Starts error capture, which ErrStop reads back at the end for the closing errors line.
        ErrStart();
        // Failure count, passed by ref to every Offline call; zero prints OK in the summary line.
        var bad = 0;
        var prog = Progress.Current;
        // Ordering by Id and taking the first makes each run use the same socket node; with no
        // socket nodes this is null and the test stops below.
        var bestGems = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket)
            .OrderBy(n => n.Id).FirstOrDefault();
        if (prog == null || bestGems == null) { Offline(false, "no progress or no socket", ref bad); yield break; }
        // Remembers whether the socket was already allocated, so the allocation added next is
        // undone afterwards only when the test itself made it.
        var allocated = prog.Allocated.Contains(bestGems.Id);
        prog.Allocated.Add(bestGems.Id);

        // === bases — every jewel's implicits, tooltip and socketed stats ===

        foreach (var kind in Jewels.Bases)
        {
            var it = Give(p, kind.Id);
            if (it == null) { Offline(false, $"{kind.Id}: no item", ref bad); continue; }
            // The random source is seeded from the base's id, so the rolls depend on the id rather
            // than on a shared generator.
            Implicits.Roll(it, new System.Random(kind.Id.GetHashCode()));
            var rows = Implicits.Rows(it);
            var strings = ItemTooltip.ImplicitProbe(it);
            // The baseline attributes are read while the jewel is still only in the inventory,
            // after a recompute and a short wait.
            prog.RecomputeStats();
            yield return W(0.2f);
            var stats = prog.Stats;
            var mBefore = stats.Get(Stat.AttrMight);
            var fBefore = stats.Get(Stat.AttrFinesse);
            var sBefore = stats.Get(Stat.AttrSpirit);
            // The gem is taken from the item before the item leaves the inventory, then placed
            // into the fixed socket.
            var g = Jewels.Gem.Of(it);
            p.GetInventory().RemoveItem(it);
            Jewels.Place(p, bestGems.Id, g, true);
            prog.RecomputeStats();
            yield return W(0.3f);
            var after = prog.Stats;
            // Each difference is what socketing alone added to that attribute.
            var might = after.Get(Stat.AttrMight) - mBefore;
            var finesse = after.Get(Stat.AttrFinesse) - fBefore;
            var spirit = after.Get(Stat.AttrSpirit) - sBefore;
            // what the tooltip said must be what the player's stats did.
            var expected = kind.Base.Contains("-") ? 2 : 1;
            // Passes only when the implicit count matches, every row is a gem implicit with its
            // value inside its own Lo..Hi range, the tooltip has one string per row, and each
            // attribute gain is within 0.01 of what Fixtures returns for the matching implicit.
            var ok = rows.Count == expected
                && rows.All(r => r.Gem && r.V >= r.Lo && r.V <= r.Hi)
                && strings.Count == rows.Count
                && System.Math.Abs(might - Fixtures("jewel-strength", ref rows)) < 0.01f
                && System.Math.Abs(finesse - Fixtures("jewel-dexterity", ref rows)) < 0.01f
                && System.Math.Abs(spirit - Fixtures("jewel-intelligence", ref rows)) < 0.01f;
            Offline(ok, $"{kind.Name} ({kind.Base}): implicits {string.Join(AgComma, rows.Select(r => $"{r.D.Id} {r.V} ({r.Lo}-{r.Hi})"))}; " +
                $"tooltip [{string.Join(" | ", strings)}]; socketed: Strength +{might:0}, Dexterity +{finesse:0}, Intelligence +{spirit:0}", ref bad);
            // Removing the jewel and recomputing before the next base keeps the next baseline free
            // of this jewel.
            Jewels.TakeOut(p, bestGems.Id);
            prog.RecomputeStats();
            yield return W(0.2f);
        }
        if (!allocated)
            prog.Allocated.Remove(bestGems.Id);
        // Called once after the loop and the allocation restore, when the allocated set is final.
        prog.AfterChange();

        // === a creature can drop one, at level 77, and the tooltip says so ===

        var ctx = new LootDrops.Context { Source = "creature", Level = 77, Biome = "Mountain",
            Creature = "Wolf", Pos = p.transform.position };
        ObjectDB dbU = ObjectDB.instance;
        // First jewel whose slot has gear candidates; if none qualifies, "-" is probed instead.
        var probeKind = Jewels.All.FirstOrDefault(k => Gear.ForSlot(Jewels.SlotOf(k.Id)).Count > 0)?.Id ?? "-";
        foreach (var id in new[] { probeKind, "PT_BeltHelsTribute" })
        {
            var pf = dbU != null ? dbU.GetItemPrefab(id) : null;
            if (pf == null) { Offline(false, $"{id}: no prefab", ref bad); continue; }
            // Jewel ids are materialized as jewel rewards and anything else, here the belt, as a
            // unique reward.
            var jewel = Jewels.Find(id) != null;
            // Fixed seed 5 and a single reward; only the first materialized item is checked.
            var made = LootDrops.Materialize(ctx, new List<LootDrops.Reward>
                { new LootDrops.Reward { Prefab = pf, Unique = !jewel, Jewel = jewel,
                               Rarity = ItemRarity.Unique } },
                new System.Random(5)).FirstOrDefault();
            // With nothing materialized, the line is empty and cannot contain "77", so the check
            // fails.
            var line = made != null ? ItemTooltip.KindProbeDetails(made) : "";
            Offline(made != null && UniqueLevel.Of(made) == 77 && line.Contains("77"),
                $"{id} dropped at level 77: stored {(made != null ? UniqueLevel.Of(made) : 0)}, tooltip kind line \"{line}\"", ref bad);
        }
        // White gear passes only with no envelope, a positive craft level and that level shown in
        // the tooltip kind line.
        foreach (var id in new[] { "ArmorBronzeChest", "SwordIron", "ArmorWolfChest" })
        {
            var it = Give(p, id);
            if (it == null) { Offline(false, $"{id}: no item", ref bad); continue; }
            var line = ItemTooltip.KindProbeDetails(it);
            var lvl = CraftLevel.Of(it);
            Offline(!GearEnvelope.Has(it) && lvl > 0 && line.Contains(lvl.ToString()),
                $"{id} white, no envelope: tooltip kind line \"{line}\" (expected item level {lvl})", ref bad);
        }
        Clear(p);
        Line($"  jewelimp: {(bad == 0 ? "OK" : bad + " problem(s)")}");

        Line($"  errors: {ErrStop()}");
    }

    /// <summary>
    /// Rings and belts at the rune table: their recipes, station level and
    /// craft section, the iron ring dropping in every biome while staying
    /// out of the recipe-gated gear pool, and a dropped ring coming to rest
    /// on the ground.
    /// </summary>
    private static IEnumerator MelralinRingCraftSelfTest(Player p)
    {
        ErrStart();
        var bad = 0;
        var station = RuneCarverTable.StationComponent;
        // Looked up by reflection; the cast below assumes it returns an (int, string) tuple when
        // invoked with the recipe.
        var sub = AccessTools.Method(typeof(CraftCategories), "Sub");
        // === their recipes: the rune table, station level 1, the jewellery section ===

        foreach (var id in new[] { "PT_Ring_Fire", "PT_Ring_Frost", "PT_BeltMeadows", "PT_BeltSwamp", "PT_BeltMountains" })
        {
            // A missing prefab leaves item null, which falls through to the no-recipe failure.
            var item = ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>();
            var r = item != null ? ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.m_item == item) : null;
            if (r == null) { Offline(false, id + ": no recipe", ref bad); continue; }
            var (_, sectionText) = CraftCategories.SectionOf(item.m_itemData);
            var sectName = ((ValueTuple<int, string>)sub.Invoke(null, new object[] { r })).Item2;
            // The station is compared by name; the station level is asked for quality 3 and must
            // still be 1.
            Offline(station != null && r.m_craftingStation != null && r.m_craftingStation.m_name == station.m_name
                && sectionText == L.Id("ui.craft-cat.jewellery", "Jewellery")
                && r.GetRequiredStationLevel(3) == 1,
                $"{id}: station {r.m_craftingStation?.m_name}, section «{sectionText}» / «{sectName}», station level for quality 3: {r.GetRequiredStationLevel(3)} (expected the rune table, Jewellery, 1)", ref bad);
        }

        // === the iron ring drops everywhere, yet stays out of the recipe-gated gear pool ===

        {
            // A null pool becomes an empty list so the Exists checks below still run.
            var r = PassiveTree.Loot.LootDrops.GearCandidates(p, false) ?? new List<GameObject>();
            // One fixed-seed generator is shared across all biomes, so each biome's count also
            // depends on the biomes rolled before it.
            var rng = new System.Random(1020);
            var counts = new List<string>();
            var ok = true;
            foreach (var biome in new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands" })
            {
                var n = 0;
                // 4000 creature rolls per biome at level 30, gated by the player.
                for (var i = 0; i < 4000; i++)
                {
                    var c = new LootDrops.Context { Source = "creature", Biome = biome, Level = 30, Gate = p, Pos = p.transform.position, Quantity = 1f };
                    foreach (var w in PassiveTree.Loot.LootDrops.Roll(c, rng))
                        if (w.Prefab != null && w.Prefab.name == "PT_Ring_Physical") n++;
                }
                counts.Add($"{biome} {n}");
                // A single biome with zero iron rings fails the whole check.
                if (n == 0) ok = false;
            }
            // Only reported; whether the recipe is open does not affect the result.
            var recipeOpen = PassiveTree.Loot.LootDrops.FullRecipe(p, "PT_Ring_Physical");
            Offline(ok && !r.Exists(g => g.name == "PT_Ring_Physical"),
                $"iron ring drops in every biome (4000 creature rolls each): {string.Join(AgComma, counts.ToArray())}; its recipe open to the tester {recipeOpen}; in the recipe-gated gear pool {r.Exists(g => g.name == "PT_Ring_Physical")} (expected >0 everywhere, not in the pool)", ref bad);
        }
        Clear(p);
        yield return W(0.3f);
        // === a ring dropped from above comes to rest on the ground ===

        var at = p.transform.position + p.transform.forward * 4f + Vector3.up * ArenaFlat;
        var ringItem = ObjectDB.instance.GetItemPrefab("PT_Ring_Frost");
        // Drops a clone rather than the prefab's own item data, with its drop prefab pointing back
        // to the ring.
        ItemDrop.ItemData data = ringItem.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = ringItem;
        var ring = ItemDrop.DropItem(data, 1, at, Quaternion.identity);
        // Auto pickup is off so the nearby player does not collect the ring during the waits.
        if (ring != null) ring.m_autoPickup = false;
        yield return W(3f);
        // Height after 3 s of falling, compared with the height one second later; under 0.01 m of
        // change counts as at rest.
        var restedAt = ring != null ? ring.transform.position.y : 0;
        yield return W(1f);
        var was = ring != null ? ring.transform.position.y : 0;
        // Ground comes from the solid height under the ring; if that lookup fails the ring's own
        // height is used, making the gap zero.
        var ground = ring == null ? was
            : ZoneSystem.instance.GetSolidHeight(ring.transform.position, out var s, 2) ? s
            : was;
        var rb = ring != null ? ring.GetComponent<Rigidbody>() : null;
        // Passes when the ring barely moved, sits under 0.12 m above the ground and, if it has a
        // rigidbody, moves slower than 0.05.
        Offline(ring != null && Mathf.Abs(was - restedAt) < 0.01f && was - ground < 0.12f && (rb == null || rb.linearVelocity.magnitude < 0.05f),
            $"ring on the ground: height above ground {was - ground:0.000} m, moved {Mathf.Abs(was - restedAt):0.000} m in 1 s, speed {(rb != null ? rb.linearVelocity.magnitude : 0):0.000} (expected resting on the ground)", ref bad);
        // A close camera aimed at the ring frames the screenshot.
        if (GameCamera.instance != null) GameCamera.instance.m_distance = 2.5f;
        if (ring != null) RcLook(p, ring.transform.position - p.transform.position);
        yield return W(0.5f);
        yield return Shot("ring-ground", 0.3f);
        // The ring is removed through ZNetScene after the screenshot.
        if (ring != null) ZNetScene.instance.Destroy(ring.gameObject);

        // Zero failures prints OK, otherwise the number of problems.
        Line($"  jewellery: {(bad == 0 ? "OK" : bad + " problem(s)")}");

        Line($"  errors: {ErrStop()}");
    }

}
