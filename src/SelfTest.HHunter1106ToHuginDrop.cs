/*
 * Coroutine self-test steps that each drive live game systems, print a line per check and finish
 * with a tally plus the errors caught between ErrStart and ErrStop. One step buys four
 * crafting-tree nodes along a breadth-first road from a root and checks the stats they grant. It
 * then forces boss-fragment rows and measures extra eggs, extra kill drops and spared altar
 * offerings, and finally checks the wanderer's map mark. Another step generates hall-map boards
 * across levels and checks room counts, boss placement and encode/decode. A third step rolls
 * thousands of seeded creature drops to find the level where Hugin's Memory starts to drop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Breadth-first search over the undirected CraftTree.Links from every root node; returns
        /// the node ids from a root to target inclusive, or an empty list when target cannot be
        /// reached.
        /// </summary>
        private static List<string> RoadTo(string target)
        {
            // Maps each reached node to the node it was reached from; roots map to null, which
            // ends the walk back.
            var cameFrom = new Dictionary<string, string>();
            var queue = new Queue<string>();
            foreach (CraftTree.CNode root in CraftTree.Nodes.Values.Where(n => n.Size == NodeSize.Root))
            {
                queue.Enqueue(root.Id);
                cameFrom[root.Id] = null;
            }
            // Stops as soon as target has been discovered rather than dequeued, so the road is a
            // shortest one in link count.
            while (queue.Count > 0 && !cameFrom.ContainsKey(target))
            {
                string current = queue.Dequeue();
                // Mastery nodes can end a road but are never passed through.
                if (CraftTree.Nodes[current].Size != NodeSize.Mastery)
                {
                    foreach (KeyValuePair<string, string> link in CraftTree.Links)
                    {
                        // A link matches from either end; next stays null when current is neither
                        // its Key nor its Value.
                        string next = link.Key == current ? link.Value : link.Value == current ? link.Key : null;
                        if (next != null && !cameFrom.ContainsKey(next) && CraftTree.Nodes.ContainsKey(next))
                        {
                            cameFrom[next] = current;
                            queue.Enqueue(next);
                        }
                    }
                }
            }
            var road = new List<string>();
            if (!cameFrom.ContainsKey(target))
            {
                return road;
            }
            // Walks parents back to a root, inserting at the front; e.g. links R-A and A-B give
            // cameFrom B=A, A=R, R=null, so the road is [R, A, B].
            string step = target;
            while (step != null)
            {
                road.Insert(0, step);
                step = cameFrom[step];
            }
            return road;
        }

        private static IEnumerator HHunter1106Step(Player p)
        {
            ErrStart();
            // Zeroed so the closing tally reports only the failures counted during this step.
            exBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);
            Line(string.Format("    craft tree: {0}, {1} nodes", CraftTree.Source, CraftTree.Nodes.Count));
            Progress pr = Progress.Current;
            CraftProgress cp = pr.Craft;
            // Starts from an empty tree at level 300 so each road is bought from scratch.
            cp.Taken.Clear();
            cp.Choice.Clear();
            cp.SetLevel(300);
            foreach (var (id, what) in new[] { ("own892", "fragment"), ("own471", "spared"), ("own1253", "quantity"), ("own276", "rarity") })
            {
                Ex(CraftTree.Nodes.TryGetValue(id, out CraftTree.CNode node) && (node.Chunk ?? "").Contains("road3"),
                    what + ": " + id + " stands in the Head Hunter's tree, " + (node != null ? node.Name : AgNone) + ", area " + (node != null ? node.Chunk : ""));
                List<string> road = RoadTo(id);
                int refused = 0;
                string firstRefused = null;
                foreach (string stepId in road)
                {
                    CraftTree.CNode step = CraftTree.Nodes[stepId];
                    // Roots, entry nodes and nodes already bought on an earlier road are skipped;
                    // roads to later targets often share their first nodes.
                    if (step.Size != NodeSize.Root && !step.Entry && !cp.Taken.Contains(stepId))
                    {
                        // The node's area is opened before buying, so a closed area does not cause
                        // a refusal.
                        if (!string.IsNullOrEmpty(step.Chunk))
                        {
                            cp.Opened.Add(step.Chunk);
                        }
                        // Tries a plain buy, then TakeWith with 0, and counts a refusal only if
                        // the node is still not in Taken afterwards.
                        if (!cp.Take(stepId) && !cp.TakeWith(stepId, 0) && !cp.Taken.Contains(stepId))
                        {
                            refused++;
                            firstRefused = firstRefused ?? stepId;
                        }
                    }
                }
                Ex(road.Count > 0 && refused == 0 && cp.Taken.Contains(id),
                    string.Format("{0}: taken along a road of {1} nodes, {2} refused {3}", what, road.Count, refused, firstRefused));
            }
            // Rare Sight is an option on own892; buying it is tried first, then a plain choice.
            bool chosen = cp.BuyOption("own892", 0) || cp.Choose("own892", 0);
            Line(string.Format("    Rare Sight chosen {0}, option {1}", chosen, cp.ChoiceOf("own892")));
            pr.RecomputeStats();
            // Gives the recomputed stats a moment to settle before they are read.
            yield return W(0.3f);
            StatSet stats = pr.Stats;
            // Extra chance is read only for the boss-fragment subject.
            float extra = stats.Get(Stat.ExtraChance, Subjects.Of(new[] { Subject.BossFragment }).Slotted());
            float spared = BossFragments.SaveChance(stats);
            float quantity = stats.Get(Stat.ItemQuantityPct);
            float rarity = stats.Get(Stat.ItemRarityPct);
            Ex(extra >= 0.05f, "extra fragment row works: " + extra.ToString());
            Ex(spared >= 0.05f, "spared offering row works: " + spared.ToString());
            Ex(quantity >= 0.05f, "item quantity from kills works: " + quantity.ToString());
            Ex(rarity >= 0.1f, "item rarity from kills works: " + rarity.ToString());
            Ex(stats.Has(Stat.RareSight), "Rare Sight comes from his mastery");
            // Clears the bought nodes so that only the forced rows below affect the drop checks.
            cp.Taken.Clear();
            cp.Choice.Clear();
            pr.RecomputeStats();
            // Forces a refund chance of LumShare and a 100% extra chance, both limited to boss
            // fragments.
            Rows(new[]
            {
                new Mod(Stat.RefundChance, LumShare, false) { Form = Form.Flat, Overs = new[] { Subject.BossFragment } },
                new Mod(Stat.ExtraChance, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.BossFragment } }
            });
            yield return W(0.4f);
            Inventory inv = p.GetInventory();
            inv.RemoveAll();
            Vector3 at = p.transform.position + p.transform.forward * 1.5f;
            Pickable egg = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Pickable_DragonEgg"), at, Quaternion.identity).GetComponent<Pickable>();
            yield return W(0.6f);
            egg.Interact(p, false, false);
            yield return W(1.5f);
            // Counts eggs both in the inventory and loose within 6 m of the spawn point, since the
            // extra egg may fall to the ground.
            int eggs = inv.CountItems("$item_dragonegg", -1, true)
                + UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => d != null && d.m_itemData.m_shared.m_name == "$item_dragonegg" && Vector3.Distance(d.transform.position, at) < 6f)
                    .Sum(d => d.m_itemData.m_stack);
            Ex(eggs >= 2, "a picked egg brings an extra one: " + eggs.ToString());
            // Removes every loose egg in the scene so none are left behind for later steps.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d != null && d.m_itemData.m_shared.m_name == "$item_dragonegg"))
            {
                ZNetScene.instance.Destroy(drop.gameObject);
            }
            Character mob = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), p.transform.position + p.transform.forward * 3f, Quaternion.identity).GetComponent<Character>();
            yield return W(0.6f);
            CharacterDrop em = mob.GetComponent<CharacterDrop>();
            GameObject bone = ObjectDB.instance.GetItemPrefab("WitheredBone");
            // Replaces the drop table with exactly one withered bone at full chance and no level
            // scaling, so any count above 1 comes from the extra-chance row.
            em.m_drops = new List<CharacterDrop.Drop>
            {
                new CharacterDrop.Drop { m_prefab = bone, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_levelMultiplier = false }
            };
            // A hit attributed to the player stands in for the kill; GenerateDropList is then
            // called directly without the mob dying.
            mob.m_lastHit = new HitData { m_damage = new HitData.DamageTypes { m_damage = 1f } };
            mob.m_lastHit.SetAttacker(p);
            int bones = em.GenerateDropList().Where(k => k.Key == bone).Sum(k => k.Value);
            ZNetScene.instance.Destroy(mob.gameObject);
            Ex(bones >= 2, "a fragment dropped by a kill comes with an extra one: " + bones.ToString());
            // The altar is built by hand from a bare object instead of a world prefab.
            GameObject bowlObject = new GameObject("PT_TestBowl");
            // The object is deactivated before AddComponent, so Unity does not run the bowl's
            // Awake on creation.
            bowlObject.SetActive(false);
            OfferingBowl bowl = bowlObject.AddComponent<OfferingBowl>();
            ItemDrop eggDrop = ObjectDB.instance.GetItemPrefab("DragonEgg").GetComponent<ItemDrop>();
            bowl.m_bossItem = eggDrop;
            bowl.m_bossItems = 1;
            bowl.m_usedAltarText = "x";
            bowl.m_fuelAddedEffects = new EffectList();
            bowl.m_usedSpawnItem = eggDrop.m_itemData.Clone();
            // Points the bowl at the test player, whose inventory is counted in the loop below.
            bowl.m_interactUser = p;
            inv.RemoveAll();
            // The removal method is private, so it is fetched by name through Harmony's
            // AccessTools and called by reflection.
            var removeItems = AccessTools.Method(typeof(OfferingBowl), "RPC_RemoveBossSpawnInventoryItems");
            int sparedCount = 0;
            // 200 trials; an egg is restocked whenever the inventory is empty, so every trial has
            // an offering to take or spare.
            for (int tries = 0; tries < 200; tries++)
            {
                // A trial counts as spared when the egg count is unchanged after the removal call.
                if (inv.CountItems("$item_dragonegg", -1, true) == 0)
                {
                    inv.AddItem("DragonEgg", 1, 1, 0, 0L, "", false, false);
                }
                int before = inv.CountItems("$item_dragonegg", -1, true);
                removeItems.Invoke(bowl, new object[] { 0L });
                if (inv.CountItems("$item_dragonegg", -1, true) == before)
                {
                    sparedCount++;
                }
            }
            // Passes when 35 to 90 of the 200 trials, 17.5% to 45%, were spared.
            Ex(sparedCount >= 35 && !(sparedCount > 90), string.Format("the altar spared {0} of 200 offerings (cap 30%)", sparedCount));
            UnityEngine.Object.Destroy(bowlObject);
            inv.RemoveAll();
            Rows(Array.Empty<Mod>());
            // The forced rows are cleared first so the wanderer spawns under normal stats.
            string wanderer = MerchantCommands.Wanderer(p);
            Line("    " + wanderer);
            // Waits 2.5 s so the wanderer and his map pin have time to appear.
            yield return W(2.5f);
            WandererDirector.Active active = WandererDirector.Read();
            Ex(active != null && Pins.Has(active.Id, out bool _), "the wanderer has his mark on the map: " + (active != null ? active.Id : "no wanderer"));
            Ex(IconRegistry.Maybe("map:enc-wanderer") != null, "his mark has its icon");
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  hhunter1106: " + (exBad == 0 ? "OK" : exBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Generates hall-map boards for five levels and checks room counts, a single boss at the
        /// end of the chain and verification, then round-trips an 8x8 board through Encode and
        /// Decode.
        /// </summary>
        private static IEnumerator HmapBoardStep(Player p)
        {
            ErrStart();
            int bad = 0;

            void Check(bool ok, string what)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("    " + what + (ok ? "" : "  ! FAIL"));
            }

            // Counts open cells in the board's W by H grid.
            int Rooms(HallMap map)
            {
                int count = 0;
                for (int row = 0; row < map.H; row++)
                {
                    for (int col = 0; col < map.W; col++)
                    {
                        if (map.Open(col, row))
                        {
                            count++;
                        }
                    }
                }
                return count;
            }

            int low = Mathf.RoundToInt(HallMapKnobs.K("halls.map.level-low"));
            int high = Mathf.RoundToInt(HallMapKnobs.K("halls.map.level-high"));
            // Samples level 1, the low and high knobs, their midpoint and 260.
            foreach (int level in new[] { 1, low, (low + high) / 2, high, 260 })
            {
                var rooms = new List<int>();
                int badBoss = 0;
                int unverified = 0;
                int fallbacks = 0;
                string size = "";
                for (int i = 1; i <= 60; i++)
                {
                    // Seeds i*7919+level, so every run builds the same 60 boards for a level.
                    HallMap m = HallMapBoard.NewBoard(i * 7919 + level, level, out bool fallback);
                    if (fallback)
                    {
                        fallbacks++;
                    }
                    rooms.Add(Rooms(m));
                    if (i == 1)
                    {
                        size = m.W.ToString() + "x" + m.H.ToString();
                    }
                    int bosses = 0;
                    for (int row = 0; row < m.H; row++)
                    {
                        for (int col = 0; col < m.W; col++)
                        {
                            if (m.IsBoss(col, row))
                            {
                                bosses++;
                            }
                        }
                    }
                    // The boss column must be open in the second-to-last row, and no other cell
                    // may be open in the last row.
                    bool chainEnd = m.Open(m.BossC, m.H - 2) && Enumerable.Range(0, m.W).All(c => c == m.BossC || !m.Open(c, m.H - 1));
                    if (bosses != 1 || !chainEnd)
                    {
                        badBoss++;
                    }
                    if (!HallMapBoard.Verify(m, out _))
                    {
                        unverified++;
                    }
                }
                int target = HallMapKnobs.RoomsFor(level);
                // Levels at or below low need every board within 4 to 6 rooms; levels at or above
                // high need an average of at least 75% of the target, e.g. a target of 12 needs 9;
                // levels in between need an average above 6.
                Check((level <= low
                        ? rooms.All(n => n >= 4 && !(n > 6))
                        : level >= high
                            ? rooms.Average() >= target * 0.75f
                            : rooms.Average() > 6d) && badBoss == 0 && unverified == 0,
                    string.Format("level {0}: boards {1}, rooms {2}-{3} (avg {4:0.0}, target {5}), one boss at the chain's end on every board ({6}/60), verified {7}/60, fallback {8}",
                        level, size, rooms.Min(), rooms.Max(), rooms.Average(), target, 60 - badBoss, 60 - unverified, fallbacks));
            }
            // Passes explicit size arguments for an 8x8 board; its Level is set to 200 before it
            // is encoded.
            HallMap old = HallMapBoard.NewBoard(4242, 8, 8, 40, 0.55f, out _, 0);
            old.Level = 200;
            HallMap back = HallMap.Decode(old.Encode());
            string why = null;
            Check(back != null && back.W == 8 && back.H == 8 && back.Mask == old.Mask && HallMapBoard.Verify(back, out why),
                "an old 8x8 board reads back and verifies (" + (why ?? "ok") + ")");
            Line("  hmapboard: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

        /// <summary>
        /// Checks that Hugin's Memory drops from ordinary creature kills only at level 97 and
        /// above, then prints the estimated real odds.
        /// </summary>
        private static IEnumerator HuginDropStep(Player p)
        {
            ErrStart();
            float uniqueChance = LootCatalog.UniqueChance;
            int bad = 0;
            try
            {
                // Forces the unique channel to 100% so the level gate is the only thing that
                // decides whether the jewel appears; the finally block restores the saved value.
                LootCatalog.UniqueChance = 1f;
                foreach (int level in new[] { 60, 96, 97, 130 })
                {
                    int kills = 4000;
                    int hugins = 0;
                    int uniques = 0;
                    // A fixed seed per level keeps the 4000 rolls the same on every run.
                    var rng = new System.Random(1700 + level);
                    for (int i = 0; i < kills; i++)
                    {
                        var context = new LootDrops.Context
                        {
                            Source = "creature",
                            Level = level,
                            Biome = "Plains",
                            Creature = "Goblin",
                            Gate = p,
                            Quantity = 1f
                        };
                        foreach (LootDrops.Reward reward in LootDrops.Roll(context, rng))
                        {
                            if (reward.Unique)
                            {
                                uniques++;
                            }
                            if (reward.Prefab != null && reward.Prefab.name == "PT_Jewel_HuginsMemory")
                            {
                                hugins++;
                            }
                        }
                    }
                    // Levels 60 and 96 must give none, while levels 97 and 130 must give at least
                    // one.
                    bool expected = level >= 97;
                    bool ok = expected ? hugins > 0 : hugins == 0;
                    if (!ok)
                    {
                        bad++;
                    }
                    Line(string.Format("  hugin drop at level {0}, unique channel forced to 100%, {1} kills: Hugin's Memory {2}, uniques {3} (expected {4}){5}",
                        level, kills, hugins, uniques, expected ? "more than 0" : "0", ok ? "" : "  ! FAIL"));
                }
            }
            finally
            {
                // Runs even if a roll throws, so the forced chance never persists past this step.
                LootCatalog.UniqueChance = uniqueChance;
            }
            // Each factor is drops per kill times gear share: 0.15x0.35=0.0525, 0.6x0.5=0.3,
            // 2.5x0.6=1.5, 0.7x0.4=0.28; with a chance of 0.001, ordinary kills give about 1 in
            // 19,048.
            Line(string.Format("  hugin drop real chance: unique channel {0:0.####} per dropped gear item (x(1+rarity curve)), creature 0.15 drops/kill x 35% gear -> about 1 in {1:N0} ordinary kills; elite 0.6 x 50% -> 1 in {2:N0}; boss 2.5 x 60% -> 1 in {3:N0}; chest 0.7 x 40% -> 1 in {4:N0}",
                uniqueChance,
                Mathf.RoundToInt(1f / (0.0525f * uniqueChance)),
                Mathf.RoundToInt(1f / (0.3f * uniqueChance)),
                Mathf.RoundToInt(1f / (1.5f * uniqueChance)),
                Mathf.RoundToInt(1f / (0.28f * uniqueChance))));
            Line("  hugin drop: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
            yield break;
        }

        /// <summary>
        /// Depth-first search through the descendants of t, not t itself; returns the first child
        /// whose name matches, checking each child before its own subtree, or null when none
        /// matches.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            foreach (Transform child in t)
            {
                if (child.name == name)
                {
                    return child;
                }
                Transform found = FindDeep(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
