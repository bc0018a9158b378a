/*
 * Runs developer self-test steps as coroutines against the local player and writes each result
 * with Line, usually beside the value the step expects. Most steps change live state: they apply
 * builds, add stat rows straight onto Progress.Current.Stats, spawn chests, beds, creatures and
 * altars, or hand out items. They then wait real or game time so the game can react before reading
 * back. Steps that add ad hoc stat rows end with Progress.Current.RecomputeStats, and spawned
 * objects are destroyed at the end of each step, so later steps start from the player's own state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Splatform;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Applies every build in CharBuilds.All at level 1 and then level 5, since the loop steps
        /// by 4. For each one it logs how long Apply took, the twelve tree categories with the most
        /// allocated nodes, the keystones taken, and the equipped or top-row items with rarity and
        /// affix tiers.
        /// </summary>
        static IEnumerator BuildsStep(Player p)
        {
            foreach (var d in CharBuilds.All)
            for (var level = 1; level <= 5; level += 4)
            {
                var t = Time.realtimeSinceStartup;
                Line("  " + d.Key + " " + level + ": " + CharBuilds.Apply(p, d, level) + $" [{Time.realtimeSinceStartup - t:0.0} s]");
                var s = Progress.Get(p);
                var cats = new Dictionary<string, int>();
                // Allocated ids missing from Tree.Nodes, or nodes with no category, are skipped
                // rather than counted.
                foreach (var id in s.Allocated)
                {
                    if (Tree.Nodes.TryGetValue(id, out var n) && !string.IsNullOrEmpty(n.Category)) cats[n.Category] = cats.TryGetValue(n.Category, out var c) ? c + 1 : 1;
                }
                Line("    tree: " + string.Join(", ", cats.OrderByDescending(x => x.Value).Take(12).Select(x => x.Key + " " + x.Value)));
                Line("    keystones: " + string.Join(", ", s.Allocated.Where(id => Tree.Nodes.TryGetValue(id, out var n) && n.Size == NodeSize.Keystone).Select(id => Tree.Nodes[id].Title)));
                // Lists items that are equipped or sit in inventory row 0, and reads their affixes
                // through GearEnvelope.
                foreach (var it in p.GetInventory().GetAllItems().Where(x => x.m_equipped || x.m_gridPos.y == 0))
                {
                    var env = Loot.GearEnvelope.Of(it);
                    Line($"    {(it.m_equipped ? "E" : " ")} [{it.m_gridPos.x},{it.m_gridPos.y}] {it.m_dropPrefab?.name} x{it.m_stack} q{it.m_quality} " + Rarity.Of(it) + (env != null ? ": " + string.Join("; ", env.Affixes.Select(x => x.Def + " " + x.Tier)) : ""));
                }
                Line($"    bag: {p.GetInventory().GetAllItems().Count} stacks, hp {p.GetMaxHealth():0}, stamina {p.GetMaxStamina():0}, eitr {p.GetMaxEitr():0}");
                // The short real-time pause lets the applied build settle before the next build or
                // level replaces it.
                yield return new WaitForSecondsRealtime(0.3f);
            }
        }

        /// <summary>
        /// Makes sure the catalog is loaded before handing out its table list, so callers never
        /// read an unfilled list.
        /// </summary>
        static List<LootCatalog.TableDef> LootCatalog_Tables()
        {
            LootCatalog.Ensure();
            return LootCatalog.Tables;
        }

        /// <summary>
        /// Checks cooldown maths in three stages. With no rows, a 10 s passive stays 10 s and the
        /// Forsaken rate is 1. A general +100% increase halves the passive to 5 s and doubles the
        /// rate to 2. A further +100% scoped to ForsakenPower raises only that rate, to 3, and
        /// leaves the passive at 5.
        /// </summary>
        static IEnumerator CooldownsStep(Player p)
        {
            var stats = Progress.Current.Stats;
            Line("  none: passive 10 s -> " + Cooldowns.Of(10, Subject.PassiveEffect).ToString("0.##") + ", forsaken rate " + Cooldowns.Rate(Subject.ForsakenPower).ToString("0.##") + " (expected 10, 1)");
            stats.AddAll(new[] { new Mod(Stat.CooldownRecoveryPct, 1, false) { Form = Form.Inc } });
            Line("  +100% any: passive 10 s -> " + Cooldowns.Of(10, Subject.PassiveEffect).ToString("0.##") + ", forsaken rate " + Cooldowns.Rate(Subject.ForsakenPower).ToString("0.##") + " (expected 5, 2)");
            stats.AddAll(new[] { new Mod(Stat.CooldownRecoveryPct, 1, false) { Form = Form.Inc, Overs = new[] { Subject.ForsakenPower } } });
            Line("  + 100% Forsaken only: passive 10 s -> " + Cooldowns.Of(10, Subject.PassiveEffect).ToString("0.##") + ", forsaken rate " + Cooldowns.Rate(Subject.ForsakenPower).ToString("0.##") + " (expected 5, 3)");
            // Sets a large guardian power cooldown and waits 2 s of game time; at rate 3 about 6 s
            // should be gone, leaving roughly 94.
            p.m_guardianPowerCooldown = 100;
            var t0 = Time.time;
            yield return new WaitForSeconds(2f);
            Line("  Forsaken power cooldown after " + (Time.time - t0).ToString("0.0") + " s: " + p.m_guardianPowerCooldown.ToString("0.0") + " (expected about 100 - 3 x elapsed)");
            p.m_guardianPowerCooldown = 0;
            // Called last so the live stats are rebuilt after the ad hoc rows were added directly
            // to them.
            Progress.Current.RecomputeStats();
        }

        /// <summary>
        /// Uses a standalone StatSet, so nothing here touches the player. Skill speed is expected
        /// to feed both attack and cast speed: a flat 0.1 applies everywhere, and the 0.2 scoped to
        /// Staves adds only for staff subjects. That gives 0.3 for staves and 0.1 for swords.
        /// </summary>
        static IEnumerator SkillSpeedStep()
        {
            var s = new StatSet();
            s.AddAll(new[] { new Mod(Stat.SkillSpeedPct, 0.1f, false), Mod.Over_(Stat.SkillSpeedPct, 0.2f, Subject.Staves) });
            var staff = Subjects.Of(Subject.Staves);
            var sword = Subjects.Of(Subject.Swords);
            Line("  plain: attack " + s.Get(Stat.AttackSpeedPct).ToString("0.###") + ", cast " + s.Get(Stat.CastSpeedPct).ToString("0.###") + " (expected 0.1, 0.1)");
            Line("  staves: attack " + s.Get(Stat.AttackSpeedPct, staff).ToString("0.###") + ", cast " + s.Get(Stat.CastSpeedPct, staff).ToString("0.###") + "; swords: attack " + s.Get(Stat.AttackSpeedPct, sword).ToString("0.###") + " (expected 0.3, 0.3; 0.1)");
            // Adds +5% attack and a x1.5 More skill row. Attack should sum to 0.15 while both
            // MulOf values read 1.5, and skill speed itself should stay 0.1.
            s.AddAll(new[] { new Mod(Stat.AttackSpeedPct, 0.05f, false), new Mod(Stat.SkillSpeedPct, 0.5f, false) { Form = Form.More } });
            Line("  with +5% attack and x1.5 skill: attack " + s.Get(Stat.AttackSpeedPct).ToString("0.###") + " (sum 0.15, MulOf " + s.MulOf(Stat.AttackSpeedPct).ToString("0.##") + "), cast mul " + s.MulOf(Stat.CastSpeedPct).ToString("0.##") + ", skill speed itself " + s.Get(Stat.SkillSpeedPct).ToString("0.###") + " (expected MulOf 1.5, 1.5)");
            yield break;
        }

        static IEnumerator RunecarvingStep(Player p)
        {
            // The expected 244.9 at k 0.5 equals the geometric mean of 60 and 1000 (√60000). k 0
            // gives the base weight, and k 1 or above is expected to give the top, 1000.
            Line("  rare bias w=60 top=1000: k 0 -> " + Loot.LootRoller.Biased(60, 1000, 0).ToString("0.#") + ", k 0.5 -> " + Loot.LootRoller.Biased(60, 1000, 0.5f).ToString("0.#") + ", k 1 -> " + Loot.LootRoller.Biased(60, 1000, 1).ToString("0.#") + ", k 3 -> " + Loot.LootRoller.Biased(60, 1000, 3).ToString("0.#") + " (expected 60, 244.9, 1000, 1000)");
            // Expected costs trace as 15 × 0.9 = 13.5 → 14 and 15 × 0.75 = 11.25 → 11, and a
            // single blank at -25% is expected to stay at 1.
            Line("  rune cost 15 dust: -10% -> " + Runecarver.Cheaper(15, -0.1f) + ", -25% -> " + Runecarver.Cheaper(15, -0.25f) + "; 1 blank at -25% -> " + Runecarver.Cheaper(1, -0.25f) + " (expected 14, 11, 1)");
            var stats = Progress.Current.Stats;
            // A -60% rune cost row is added to check that CostCut reports no more than a 25% cut.
            stats.AddAll(new[] { Mod.Over_(Stat.RecipeMaterialsPct, -0.6f, Subject.Rune) });
            Line("  -60% rune cost rows -> cut " + Runecarver.CostCut().ToString("0.##") + " (expected -0.25 cap)");
            LootCatalog.Ensure();
            // Picks the first affix with more than one tier. It then ranks tiers by the absolute
            // Max, so that Better on the weakest should give the next tier and Better on the
            // strongest should give none.
            var tiered = LootCatalog.Affixes.Find(d => d.Tiers != null && d.Tiers.Count > 1);
            if (tiered != null)
            {
                var low = tiered.Tiers.OrderBy(t => Mathf.Abs(t.Max)).First();
                var high = tiered.Tiers.OrderBy(t => Mathf.Abs(t.Max)).Last();
                Line("  tier up " + tiered.Id + ": " + low.Id + " -> " + (LootRoller.Better(tiered, low.Id, false)?.Id ?? "none") + ", " + high.Id + " -> " + (LootRoller.Better(tiered, high.Id, false)?.Id ?? "none") + " (expected next tier, none)");
            }
            var sword = Give(p, "SwordIron");
            if (sword != null)
            {
                // Forces tier-up, max roll, extra socket and divine socket chances to 100%, so the
                // rune results below are meant to be deterministic.
                stats.AddAll(new[] { new Mod(Stat.AffixTierUpChance, 1f, false), new Mod(Stat.AffixMaxRollChance, 1f, false), Mod.Over_(Stat.ExtraChance, 1f, Subject.Socket), Mod.Over_(Stat.DivineChance, 1f, Subject.Socket) });
                var applied = RuneActions.Apply("PT_RuneOfSpark", sword, out var reason, out _);
                Line("  spark with 100% tier-up and max roll: applied " + applied + (reason != null ? " (" + reason + ")" : "") + ", tier up " + RuneActions.LastTierUp + ", affixes " + string.Join(" ", (GearEnvelope.Of(sword)?.Affixes ?? new List<GearEnvelope.Affix>()).Select(a => a.Def + ":" + a.Tier).ToArray()));
                // reason is reused from the spark call, and the punch result is judged only by the
                // socket kinds string.
                var punched = RuneActions.Apply("PT_RunicPunch", sword, out reason, out _);
                Line("  runic punch with 100% extra + divine: applied " + punched + ", sockets '" + ItemSockets.Kinds(sword) + "' (expected 'dd' or more d)");
            }
            Progress.Current.RecomputeStats();
            yield break;
        }

        /// <summary>
        /// Tests natural mist spawning after a boss kill. It clears the blight world keys and
        /// existing mists, places a bed owned by the player, fires BossDefeated, then polls for up
        /// to 45 s for the mist count to rise.
        /// </summary>
        static IEnumerator BlightNaturalStep(Player p)
        {
            var zs = ZoneSystem.instance;
            foreach (var key in WorldKeys.Lines().ToList()) if (key.StartsWith("pov_blight_since_") || key.StartsWith("pov_blight_week_")) WorldKeys.Remove(key);
            Line("  closed old mists: " + CorruptZones.Clear(p.transform.position, 20000) + ", mists on the map " + CorruptMap.Count());
            // The bed goes 3 m to the player's right and is credited to the local player, so it
            // counts as the player's base for the distance check.
            var bed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), p.transform.position + p.transform.right * 3, Quaternion.identity);
            bed.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            yield return new WaitForSeconds(2);
            Line("  before the boss: interest keys " + WorldKeys.Lines().Count(k => k.StartsWith("pov_blight_since_")));
            BlightSpawner.BossDefeated();
            var until = Time.time + 45;
            var before = CorruptMap.Count();
            while (Time.time < until && CorruptMap.Count() <= before) yield return new WaitForSeconds(1);
            var keys = WorldKeys.Lines().Where(k => k.StartsWith("pov_blight")).ToArray();
            Line("  after the boss: keys [" + string.Join(", ", keys) + "], mists on the map " + CorruptMap.Count() + " (expected one more, 500-1500 m from the bed)");
            // Logs the live mist nearest the bed, which should be the new one, 500–1500 m away.
            var z = CorruptZones.Live.OrderBy(x => (x.Base.Center - bed.transform.position).magnitude).FirstOrDefault();
            if (z != null) Line("  mist at " + (z.Base.Center - bed.transform.position).magnitude.ToString("0") + " m from the bed, level " + z.Level + ", need " + z.Need);
            ZNetScene.instance.Destroy(bed);
        }

        /// <summary>
        /// For each chest prefab this spawns 12 copies 40 m up and 4 m ahead and runs
        /// WorldChests.FirstLook on each. It counts chests holding a prefab from the chest's own
        /// default drop table, mod gear, or anything PT_-prefixed or with gear. A prefab missing
        /// from the scene is logged and skipped.
        /// </summary>
        static IEnumerator ChestLootStep(Player p)
        {
            foreach (var name in new[] { "TreasureChest_meadows", "TreasureChest_blackforest", "TreasureChest_swamp", "TreasureChest_mountains", "TreasureChest_plains_stone", "TreasureChest_mistlands" })
            {
                var pf = ZNetScene.instance.GetPrefab(name);
                if (pf == null) { Line("  " + name + ": no prefab"); continue; }
                var table = new HashSet<string>(pf.GetComponent<Container>().m_defaultItems.m_drops.Where(d => d.m_item != null).Select(d => d.m_item.name));
                const int Count = 12;
                var withVanilla = 0;
                var withGear = 0;
                var withOurs = 0;
                var items = 0;
                for (var i = 0; i < Count; i++)
                {
                    var go = UnityEngine.Object.Instantiate(pf, p.transform.position + p.transform.forward * 4 + Vector3.up * 40, Quaternion.identity);
                    // Two frames let the spawned container finish initialising before its
                    // inventory is read.
                    yield return null;
                    yield return null;
                    var c = go.GetComponent<Container>();
                    WorldChests.FirstLook(c);
                    var hasVanilla = false;
                    var hasGear = false;
                    var hasOurs = false;
                    foreach (var it in c.GetInventory().GetAllItems())
                    {
                        items++;
                        // Items without a drop prefab get an empty name, which never matches the
                        // table built from non-null drop items.
                        var prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
                        if (table.Contains(prefab)) hasVanilla = true;
                        if (GearEnvelope.Has(it)) hasGear = true;
                        if (prefab.StartsWith("PT_") || GearEnvelope.Has(it)) hasOurs = true;
                    }
                    if (hasVanilla) withVanilla++;
                    if (hasGear) withGear++;
                    if (hasOurs) withOurs++;
                    ZNetScene.instance.Destroy(go);
                }
                Line("  " + name + ": " + Count + " chests, vanilla table items in " + withVanilla + ", our gear in " + withGear + ", any PoV loot in " + withOurs + ", items " + items);
            }
        }

        /// <summary>
        /// Checks that both the old FoodDurationPct row and the new DurationPct row scoped to
        /// FoodEffect stretch food time by 27%. Each row is installed alone as a dev affix before
        /// one turnip stew is eaten.
        /// </summary>
        static IEnumerator FoodDurStep(Player p)
        {
            foreach (var (label, mod) in new[]
            {
                ("old row", new Mod(Stat.FoodDurationPct, 0.27f, false) { Form = Form.Inc }),
                ("new row", new Mod(Stat.DurationPct, 0.27f, false) { Form = Form.Inc, Overs = new[] { Subject.FoodEffect } })
            })
            {
                // Food is cleared first so the stew is not already active, and the dev affix list
                // holds only the current row.
                p.ClearFood();
                Progress.DevAffixes.Clear();
                Progress.DevAffixes.Add(mod);
                Progress.DevAffixesChanged();
                // Half a real second lets the changed dev affixes reach the player's stats before
                // eating.
                yield return new WaitForSecondsRealtime(0.5f);
                var prefab = ObjectDB.instance.GetItemPrefab("TurnipStew");
                // Eats a one-item clone of the prefab's item data rather than an inventory item,
                // so the bag is left unchanged.
                var stew = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                stew.m_stack = 1;
                stew.m_dropPrefab = prefab;
                var ate = p.EatFood(stew);
                yield return null;
                // Stays -1 if no active food matches the stew's shared name after the frame.
                var time = -1f;
                foreach (var f in p.GetFoods()) if (f.m_item?.m_shared.m_name == stew.m_shared.m_name) time = f.m_time;
                Line($"  {label}: read FoodDurationPct {Progress.Current.Stats.Get(Stat.FoodDurationPct):0.###}, ate {ate}, time {time:0} s of base {stew.m_shared.m_foodBurnTime:0} (expected x1.27 = {stew.m_shared.m_foodBurnTime * 1.27f:0})");
            }
            Progress.DevAffixes.Clear();
            Progress.DevAffixesChanged();
            p.ClearFood();
        }

        /// <summary>
        /// Logs how StatText words several Conversion rows, both as a full mod and as a node head
        /// plus tail. The head wraps each inserted value in brackets so the placeholders show.
        /// </summary>
        static IEnumerator TextsStep()
        {
            foreach (var m in new[]
            {
                new Mod(Stat.Conversion, 0.5f, false) { Overs = new[] { Subject.Blunt, Subject.Fire, Subject.Clubs } },
                new Mod(Stat.Conversion, 0.5f, false) { Overs = new[] { Subject.Piercing, Subject.Fire, Subject.Thorns } },
                new Mod(Stat.Conversion, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Blunt, Subject.Fire, Subject.Attack } },
                new Mod(Stat.Conversion, 0.5f, false) { Overs = new[] { Subject.Physical, Subject.Fire } }
            })
            {
                Line("  mod: " + StatText.DescribeMod(m));
                Line("  node: " + StatText.DescribeHead(m, x => "[" + x + "]") + StatText.DescribeTail(m));
            }
            Line("  heavy grip: " + StatText.DescribeMod(new Mod(Stat.HeavyGrip, 1, false)));
            // Wiki.Find may return nothing; then the line ends empty instead of failing.
            foreach (var k in new[] { "rage", "resist", "item-rarity", "item-quantity" }) Line("  wiki " + k + ": " + Wiki.Find(k)?.Read);
            yield break;
        }

        /// <summary>
        /// Simulates 20000 Greydwarf kills at level 30 in BlackForest for three star and modifier
        /// setups, with a fixed seed of 5 so runs repeat. It reports rewards and gear per 100 kills
        /// and the share of kills that gave a rare-or-better or unique gear item.
        /// </summary>
        static IEnumerator LootKillRateStep(Player p)
        {
            foreach (var (stars, modifiers, label) in new[] { (0, 0, "plain"), (1, 1, "1 star, 1 modifier"), (2, 2, "2 stars, 2 modifiers") })
            {
                var rewards = 0;
                var gear = 0;
                var rich = 0;
                const int Kills = 20000;
                var rng = new System.Random(5);
                for (var i = 0; i < Kills; i++)
                {
                    var c = new LootDrops.Context();
                    c.Source = stars > 0 ? "elite" : "creature";
                    c.EventId = "r" + stars + "_" + i;
                    c.Level = 30; c.Stars = stars;
                    c.Gate = p;
                    c.Creature = "Greydwarf"; c.Biome = "BlackForest";
                    // For 2 stars and 2 modifiers this is 1 + 2 × QuantityPerStar + 2 × 0.5, so
                    // the modifiers alone add 1.
                    c.Quantity = 1 + stars * LootCatalog.QuantityPerStar + modifiers * 0.5f;
                    c.Rarity = stars * LootCatalog.RarityPerStar;
                    var got = false;
                    foreach (var r in LootDrops.Roll(c, rng))
                    {
                        rewards++;
                        if (r.Gear)
                        {
                            gear++;
                            // Rarity is read by its integer value, with 2 and above counting as
                            // rare or better.
                            if (r.Unique || (int)r.Rarity >= 2) got = true;
                        }
                    }
                    if (got) rich++;
                }
                Line($"  our loot, {label}: {rewards * 100f / Kills:0.#} rewards per 100 kills, gear {gear * 100f / Kills:0.#} per 100, kills with a rare+ item {rich * 100f / Kills:0.#}%");
            }
            // Then spawns ten real Greydwarfs at level 3, which is logged as 2 stars, and sums the
            // drop lists they generate. Only the first creature's list, star multiplier and
            // monster power are logged.
            var pf = ZNetScene.instance.GetPrefab("Greydwarf");
            var items = 0;
            const int Count = 10;
            for (var i = 0; i < Count; i++)
            {
                var go = UnityEngine.Object.Instantiate(pf, p.transform.position + p.transform.forward * 4 + Vector3.up, Quaternion.identity);
                var c = go.GetComponent<Character>();
                c.SetLevel(3);
                var drop = go.GetComponent<CharacterDrop>();
                yield return null;
                yield return null;
                var hit = new HitData();
                hit.m_attacker = p.GetZDOID();
                // Gives the creature a last hit credited to the player before the drop list is
                // built.
                c.m_lastHit = hit;
                var list = drop.GenerateDropList();
                foreach (var kv in list) items += kv.Value;
                if (i == 0) Line("  greydwarf 2 stars, drop list: " + string.Join(", ", list.Select(kv => kv.Key.name + " x" + kv.Value).ToArray()) + ", vanilla star multiplier " + CreatureStars.VanillaLevelMultiplier(c) + ", monster power " + MonsterPower.Of(c).ToString("0.##"));
                ZNetScene.instance.Destroy(go);
                yield return null;
            }
            Line($"  vanilla drops of a 2-star greydwarf: {items / (float)Count:0.#} items per kill (vanilla game: ~2.6 at 2 stars)");
        }

        /// <summary>
        /// Counts every ZDO of a prefab. The iterative call is repeated until it reports done, and
        /// seed carries its position between calls while zs gathers the results.
        /// </summary>
        static int Zdos(string prefab)
        {
            var zs = new List<ZDO>();
            int seed = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zs, ref seed)) { }
            return zs.Count;
        }

        /// <summary>
        /// Logs the caller stack, skipping this frame and cut to 600 characters, only for the first
        /// three calls; popupProbes keeps the count across calls.
        /// </summary>
        static void PopupHideProbe()
        {
            if (popupProbes++ < 3)
            {
                var trace = new System.Diagnostics.StackTrace(1, false).ToString().Replace("\n", " |");
                Line("  popup closed by:" + trace.Substring(0, Math.Min(600, trace.Length)));
            }
        }

        /// <summary>
        /// Checks the trophy altar. At Meadows only the Eikthyr trophy should be accepted. An altar
        /// is spawned, offered a boar trophy and then the Eikthyr trophy, and Meadows power and
        /// offerings should rise while Black Forest stays the same.
        /// </summary>
        static IEnumerator PowerAltarStep(Player p)
        {
            var M = EnemyDifficulty.Stage.Meadows;
            var B = EnemyDifficulty.Stage.BlackForest;
            // Give is called here for all three trophies; the boar and Eikthyr items it adds are
            // looked up in the inventory later.
            Line($"  accepts at Meadows: Eikthyr trophy {MonsterPower.Accepts(Give(p, "TrophyEikthyr"), M)}, Boar trophy {MonsterPower.Accepts(Give(p, "TrophyBoar"), M)}, Elder trophy {MonsterPower.Accepts(Give(p, "TrophyTheElder"), M)} (expected True, False, False)");
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_PowerAltar"), p.transform.position + p.transform.forward * 3, Quaternion.identity);
            yield return new WaitForSeconds(1f);
            var altar = go.GetComponentInChildren<PowerAltar.Altar>();
            if (altar != null) Line("  hover: " + altar.GetHoverText().Replace("\n", " | "));
            // Factors and offerings are captured before any use, and read again after a 2 s wait
            // so the altar's change has time to land.
            var m0 = MonsterPower.Factor(M);
            var b0 = MonsterPower.Factor(B);
            var o0 = MonsterPower.Offerings(M);
            var boar = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "TrophyBoar");
            var tookBoar = altar != null && altar.UseItem(p, boar);
            var eik = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "TrophyEikthyr");
            var tookEik = altar != null && altar.UseItem(p, eik);
            yield return new WaitForSeconds(2f);
            Line($"  altar found {altar != null}; boar trophy taken {tookBoar} (expected False), Eikthyr trophy taken {tookEik} (expected True)");
            Line($"  Meadows power {m0:0.###} -> {MonsterPower.Factor(M):0.###}, offerings {o0} -> {MonsterPower.Offerings(M)}; Black Forest {b0:0.###} -> {MonsterPower.Factor(B):0.###} (expected Meadows up, Black Forest same)");
            ZNetScene.instance.Destroy(go);
        }
    }
}
