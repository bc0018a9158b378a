/*
 * Runs three coroutine self-tests against a live player. The first checks that a projectile volley
 * stops when stamina or eitr runs short and charges only for the shots fired. The second checks
 * the Womb of Corruption jewel's rolls, its effects in a socket, its save round-trip and how often
 * it drops. The third checks the Mist Mother's defeat key and how monster power scales spawns.
 * Each test starts with ErrStart, counts failures through a local Check helper that prints a
 * FAILED line without stopping, and saves the global state it changes so a finally block can
 * restore it. Each then prints a summary and the error count from ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Sweeps world rate, per-burst charging, single or dual cost, and five budgets measured in
        /// shots, firing a four-projectile burst each time. Of the 60 combinations, 6 are skipped,
        /// so 54 bursts are checked.
        /// </summary>
        static IEnumerator AdminVolleyEitr(Player p)
        {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAILED " + what);
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            ItemDrop.ItemData staff = GiveRaw(p, "StaffFireball");
            p.EquipItem(staff, false);
            // The weapon gets a shallow copy of the shared data and a cloned attack, so setting
            // the eitr cost to 20 changes only this weapon and not the equipped staff's shared
            // data.
            ItemDrop.ItemData weapon = staff.Clone();
            weapon.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(staff.m_shared, null);
            weapon.m_shared.m_attack = staff.m_shared.m_attack.Clone();
            weapon.m_shared.m_attack.m_attackEitr = 20f;
            // These player and world values are overwritten in every iteration and put back in the
            // finally block.
            float stamina = p.m_stamina;
            float eitr = p.m_eitr;
            float staminaRate = Game.m_staminaRate;
            float eitrRate = Game.m_eitrRate;
            try
            {
                foreach (bool both in new[] { false, true })
                foreach (bool perBurst in new[] { false, true })
                foreach (float rate in new[] { 1f, 2f, 0.5f })
                foreach (Vector2 budget in new[] { new Vector2(5f, 5f), new Vector2(2.4f, 5f), new Vector2(5f, 2.4f), new Vector2(1.01f, 5f), new Vector2(5f, 1.01f) })
                {
                    // Skips half-rate runs where the eitr budget, or the stamina budget when both
                    // costs apply, is under two shots.
                    if (rate < 1f && (budget.y < 2f || both && budget.x < 2f)) continue;
                    Game.m_staminaRate = rate;
                    Game.m_eitrRate = rate;
                    Attack attack = weapon.m_shared.m_attack.Clone();
                    attack.m_character = p;
                    attack.m_weapon = weapon;
                    attack.m_projectiles = 4;
                    attack.m_perBurstResourceUsage = perBurst;
                    attack.m_attackStamina = both ? 10 : 0;
                    // The check expects each shot to drain cost times the world rate, so a rate of
                    // 2 doubles the expected drain per projectile.
                    float staminaCost = attack.GetAttackStamina();
                    float eitrCost = attack.GetAttackEitr(p, weapon);
                    float staminaPerShot = staminaCost * rate;
                    float eitrPerShot = eitrCost * rate;
                    // Budgets are counted in shots. Stamina is zeroed when only eitr is charged,
                    // so a stamina cost can't mask the result.
                    p.m_stamina = both ? staminaPerShot * budget.x : 0f;
                    p.m_eitr = eitrPerShot * budget.y;
                    float staminaBefore = p.GetStamina();
                    float eitrBefore = p.GetEitr();
                    // Without per-burst charging, one payment is taken up front here; the check
                    // below still expects the total drain to be per-shot cost times shots fired.
                    if (!perBurst)
                    {
                        p.UseStamina(staminaCost);
                        p.UseEitr(eitrCost);
                    }
                    // Diffing against the projectiles that existed before counts only the ones
                    // this burst created.
                    List<Projectile> before = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).ToList();
                    attack.FireProjectileBurst();
                    List<Projectile> fired = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(shot => !before.Contains(shot)).ToList();
                    // Worked case with both costs and budget (2.4, 5): min(4, floor 5) = 4, then
                    // min(4, floor 2.4) = 2, so exactly two shots and two shots' worth of each
                    // resource.
                    int expected = Mathf.Min(4, Mathf.FloorToInt(budget.y));
                    if (both)
                        expected = Mathf.Min(expected, Mathf.FloorToInt(budget.x));
                    Check(fired.Count == expected
                            && Mathf.Abs(staminaBefore - p.GetStamina() - staminaPerShot * expected) < 0.01f
                            && Mathf.Abs(eitrBefore - p.GetEitr() - eitrPerShot * expected) < 0.01f,
                        "volley both=" + both + ", per-burst=" + perBurst + ", world rate=" + rate + ", budgets=" + budget
                        + ": fired=" + fired.Count + "/" + expected
                        + ", stamina=" + (staminaBefore - p.GetStamina()).ToString("0.##")
                        + ", eitr=" + (eitrBefore - p.GetEitr()).ToString("0.##"));
                    // Removes this burst's projectiles so they don't stay in the world between
                    // runs.
                    foreach (Projectile shot in fired)
                        ZNetScene.instance.Destroy(shot.gameObject);
                }
            }
            finally
            {
                Game.m_staminaRate = staminaRate;
                Game.m_eitrRate = eitrRate;
                p.m_stamina = stamina;
                p.m_eitr = eitr;
                Clear(p);
                Rows(Array.Empty<Mod>());
            }
            yield return W(0.1f);
            Line("  adminvolleyeitr1025: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Checks Womb of Corruption rolls statistically, then socketing, stat penalties, save
        /// round-trip, unsocketing and drop rules. It restores allocations, the random state and
        /// the loot simulation flag afterwards.
        /// </summary>
        static IEnumerator AdminWomb(Player p)
        {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAILED " + what);
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            // Takes a copy of the allocated nodes so the finally block can rebuild the exact set
            // after sockets are added and removed.
            Progress progress = Progress.Current;
            UnityEngine.Random.State randomState = UnityEngine.Random.state;
            var allocated = new HashSet<string>(progress.Allocated);
            ItemDrop.ItemData jewel = GiveRaw(p, "PT_Jewel_WombOfCorruption");
            LootAffixes.EnsureRolled(jewel, false);
            jewel.m_customData.Remove("pt.unid");
            Jewels.Kind kind = Jewels.Find("PT_Jewel_WombOfCorruption");
            Check(kind != null && Jewels.IconOf(kind) != null && Jewels.SocketIconOf(kind) != null, "t1772 registered unique and both provided icons");
            var penalties = new HashSet<string>();
            var keystones = new HashSet<string>();
            bool shape = true;
            int low = 99;
            int high = 0;
            // Over 6000 rolls, every result must be a keystone-allocating affix followed by a
            // penalty between 10 and 20. Values are truncated to int, so high == 20 needs a roll
            // of exactly 20.
            for (int roll = 0; roll < 6000; roll++)
            {
                List<LootAffixes.Rolled> rolled = WombOfCorruption.Roll();
                shape &= rolled.Count == 2 && rolled[0].Id == LootAffixes.AllocatesNode.Id && Tree.Nodes[rolled[0].Ref].Size == NodeSize.Keystone
                    && rolled[1].Value >= 10f && rolled[1].Value <= 20f;
                penalties.Add(rolled[1].Id);
                keystones.Add(rolled[0].Ref);
                low = Mathf.Min(low, (int)rolled[1].Value);
                high = Mathf.Max(high, (int)rolled[1].Value);
            }
            Check(shape && penalties.Count == 6 && low == 10 && high == 20 && keystones.Count > 1,
                "t1772 6000 rolls: exactly two affixes, all six penalties, full 10..20 range, keystones=" + keystones.Count);
            // Indexed in the same order as LootAffixes.WombPenalties; each row lists the stats
            // that penalty must reduce.
            Stat[][] boosted =
            {
                new[] { Stat.DamagePct },
                new[] { Stat.ArmorPct, Stat.EvasionRatingPct, Stat.ShieldPct },
                new[] { Stat.MaxHealthPct },
                new[] { Stat.MaxEitrPct },
                new[] { Stat.MoveSpeedPct },
                new[] { Stat.MaxStaminaPct },
            };
            // Uses the first jewel socket in the tree; it is added to Allocated below before the
            // jewel is placed.
            Node socket = Tree.Nodes.Values.First(node => node.Size == NodeSize.JewelSocket);
            try
            {
                for (int penalty = 0; penalty < 6; penalty++)
                {
                    List<LootAffixes.Rolled> affixes = WombOfCorruption.Roll();
                    // Forces penalty index and the maximum value of 20 so that each pass has one
                    // deterministic expected result.
                    affixes[1].Id = LootAffixes.WombPenalties[penalty].Id;
                    affixes[1].Value = 20f;
                    jewel.m_customData["pt.loot"] = LootAffixes.Encode(affixes);
                    progress.Allocated.Add(socket.Id);
                    Jewels.Place(p, socket.Id, Jewels.Gem.Of(jewel), true);
                    progress.AfterChange();
                    // The keystone must be granted through FreeByAffix and must not appear in
                    // Allocated, so removing the jewel can drop it.
                    Check(progress.FreeByAffix.Contains(affixes[0].Ref) && !progress.Allocated.Contains(affixes[0].Ref), "t1772 socket grants free keystone: penalty " + penalty);
                    var set = new StatSet();
                    foreach (Stat stat in boosted[penalty])
                        set.AddAll(new[] { new Mod(stat, 0.5f, false) { Form = Form.More } });
                    GemEffects.AddStats(set, progress);
                    // A 50% more bonus combined with a 20% penalty gives 1.5 × 0.8 = 1.2, so the
                    // remaining more share must be 0.2.
                    Check(boosted[penalty].All(s => Mathf.Abs(set.MoreShare(Attrs.Canon(s)) - 0.2f) < 0.0001f),
                        "t1772 penalty " + penalty + " multiplies existing bonus (1.5 × .8 = 1.2)");
                    // Reparses the raw stored gem and compares encodings, so the same node and
                    // penalty must survive a save.
                    Jewels.Gem saved = Jewels.Gem.Parse(Jewels.GemIn(p, socket.Id).Raw);
                    Check(LootAffixes.Encode(saved.Affixes) == LootAffixes.Encode(affixes), "t1772 socket save round-trip preserves exact node and penalty");
                    ItemDrop.ItemData taken = Jewels.TakeOut(p, socket.Id);
                    Check(!progress.FreeByAffix.Contains(affixes[0].Ref), "t1772 unsocket removes free keystone");
                    // Removes the item taken out of the socket so copies don't build up across the
                    // six passes.
                    if (taken != null)
                        p.GetInventory().RemoveItem(taken);
                }
                var ctx = new LootDrops.Context { Source = "creature", Corrupted = true, Level = 1, Gate = p, Creature = "Greydwarf", Biome = "Meadows" };
                // A fixed seed keeps the drop counts below repeatable from run to run.
                var rng = new System.Random(1772);
                int drops = 0;
                for (int i = 0; i < 500000; i++)
                {
                    if (WombOfCorruption.Drops(ctx, rng))
                        drops++;
                }
                // At about 1 in 500 over 500000 tries, roughly 1000 drops are expected; the window
                // accepts 900 to 1100.
                Check(drops > 900 && drops < 1100, "t1772 drop frequency=" + drops + "/500000 (~1/500)");
                ctx.Corrupted = false;
                Check(!Enumerable.Range(0, 10000).Any(_ => WombOfCorruption.Drops(ctx, rng)), "t1772 no drops outside mist");
                ctx.Corrupted = true;
                ctx.Source = "chest";
                Check(!Enumerable.Range(0, 10000).Any(_ => WombOfCorruption.Drops(ctx, rng)), "t1772 no chest drops");
                ctx.Source = "creature";
                // Simulating stays set during the loot generator runs and is cleared in the
                // finally block.
                LootDrops.Simulating = true;
                LootDrops.Reward reward = null;
                // Tries up to 10000 full loot rolls until one contains the unique jewel.
                for (int i = 0; i < 10000 && reward == null; i++)
                    reward = LootDrops.Roll(ctx, rng).Find(r => r.Prefab.name == "PT_Jewel_WombOfCorruption");
                Check(reward != null, "t1772 real loot generator produces unique jewel");
                if (reward != null)
                {
                    int good = 0;
                    for (int i = 0; i < 100; i++)
                    {
                        // Materializes the same reward 100 times; every item must come out unique,
                        // corrupted and with exactly two affixes.
                        List<ItemDrop.ItemData> items = LootDrops.Materialize(ctx, new List<LootDrops.Reward> { reward }, rng);
                        if (items.Count == 1 && LootAffixes.Of(items[0]).Count == 2 && Rarity.Of(items[0]) == ItemRarity.Unique && ItemCorruption.Is(items[0]))
                            good++;
                    }
                    Check(good == 100, "t1772 materialized 100 rewards: unique, corrupted, exactly two saved affixes, no destruction: " + good + "/100");
                }
            }
            finally
            {
                // Restore order: unsocket, rebuild Allocated from the saved copy, then recompute
                // with AfterChange before restoring the random state.
                LootDrops.Simulating = false;
                Jewels.TakeOut(p, socket.Id);
                progress.Allocated.Clear();
                foreach (string id in allocated)
                    progress.Allocated.Add(id);
                progress.AfterChange();
                UnityEngine.Random.state = randomState;
            }
            yield return W(0.2f);
            Line("  adminwomb1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Logs ghost-like creatures for inspection, then checks that a real Mist Mother kill sets
        /// only its own defeat key, then checks monster-power spawn scaling. World keys are
        /// restored after each part.
        /// </summary>
        static IEnumerator AdminWorld(Player p)
        {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAILED " + what);
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            // Only prints information about prefabs whose lowercase name contains a spirit-like
            // word; nothing here is checked.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                string name = prefab.name.ToLowerInvariant();
                Character character = prefab.GetComponent<Character>();
                if (character == null) continue;
                if (name.Contains("ghost") || name.Contains("spirit") || name.Contains("spect") || name.Contains("wraith") || name.Contains("shade"))
                    Line(string.Format("  ghost candidate {0}: health {1}, faction {2}, fire {3}, blunt {4}, components {5}",
                        prefab.name, character.m_health, character.m_faction, character.m_damageModifiers.m_fire, character.m_damageModifiers.m_blunt,
                        string.Join(",", prefab.GetComponents<Component>().Where(x => x != null).Select(x => x.GetType().Name))));
            }
            ZoneSystem zones = ZoneSystem.instance;
            // The previous state of both keys is recorded so the finally block can set or remove
            // each one to match.
            bool hadQueen = zones.GetGlobalKey("defeated_queen");
            bool hadMistMother = zones.GetGlobalKey("defeated_mistmother");
            Character mother = null;
            try
            {
                // Both keys are cleared first so the later checks see only what this kill sets.
                // The short wait lets the key change settle before spawning.
                zones.RemoveGlobalKey("defeated_queen");
                zones.RemoveGlobalKey("defeated_mistmother");
                yield return W(0.3f);
                // Spawns the creature 25 units in front of the player, facing back toward them.
                mother = RcSpawn("PT_MistMother", p.transform.position + p.transform.forward * 25f, -p.transform.forward);
                yield return W(1f);
                Check(mother != null && mother.m_defeatSetGlobalKey == "defeated_mistmother", "t1738 Mist Mother has its own defeat key");
                if (mother != null)
                {
                    // A very large damage hit from the player kills the creature through the
                    // normal damage path rather than by removing it.
                    var hit = new HitData { m_point = mother.GetCenterPoint() };
                    hit.m_damage.m_damage = 1e7f;
                    hit.SetAttacker(p);
                    mother.Damage(hit);
                    // Polls for the defeat key up to 60 times at 0.2 seconds, about 12 seconds at
                    // most.
                    for (int i = 0; i < 60 && !zones.GetGlobalKey("defeated_mistmother"); i++)
                        yield return W(0.2f);
                    Check(zones.GetGlobalKey("defeated_mistmother"), "t1738 actual Mist Mother kill sets its defeat key");
                    Check(!zones.GetGlobalKey("defeated_queen"), "t1738 actual Mist Mother kill does not unlock Queen progression");
                }
            }
            finally
            {
                if (mother != null)
                    ZNetScene.instance.Destroy(mother.gameObject);
                if (hadQueen)
                    zones.SetGlobalKey("defeated_queen");
                else
                    zones.RemoveGlobalKey("defeated_queen");
                if (hadMistMother)
                    zones.SetGlobalKey("defeated_mistmother");
                else
                    zones.RemoveGlobalKey("defeated_mistmother");
            }
            // Remembers whether the offering key existed and its value, for the finally block to
            // restore or forget it.
            bool hadPower = WorldKeys.Get("pov_mpower_1", out string power);
            try
            {
                WorldKeys.Set("pov_mpower_1 1");
                yield return W(0.3f);
                // One offering should scale population in the same biome by exactly 1.05.
                Check(Mathf.Abs(MonsterPower.Population(Heightmap.Biome.BlackForest, Heightmap.Biome.BlackForest) - 1.05f) < 0.0001f, "t1722 one offering adds exactly 5% population");
                SpawnSystem spawner = UnityEngine.Object.FindObjectOfType<SpawnSystem>();
                Check(spawner != null, "t1722 live spawn system exists");
                if (spawner != null)
                {
                    var data = new SpawnSystem.SpawnData
                    {
                        m_prefab = ZNetScene.instance.GetPrefab("Greydwarf"),
                        m_biome = Heightmap.Biome.BlackForest,
                        m_maxSpawned = 20,
                        m_spawnInterval = 100f,
                        m_groupSizeMin = 1,
                        m_groupSizeMax = 3,
                    };
                    var spawns = new List<SpawnSystem.SpawnData> { data };
                    // Calls the Harmony prefix directly through reflection. The args array carries
                    // the spawn list, and the checks below read args[1] back after the call.
                    Type populationSpawns = AccessTools.Inner(typeof(MonsterPower), "PopulationSpawns");
                    MethodInfo prefix = AccessTools.Method(populationSpawns, "Prefix");
                    for (int run = 0; run < 2; run++)
                    {
                        object[] args = { spawner, spawns, false };
                        prefix.Invoke(null, args);
                        var copied = (List<SpawnSystem.SpawnData>)args[1];
                        // With 20 × 1.05 = 21 max spawned and 100 / 1.05 ≈ 95.2381 interval, the
                        // returned list must be a new list while the shared row stays at 20 and
                        // 100. A second run must give the same numbers, showing no compounding.
                        Check(copied != spawns && copied[0].m_maxSpawned == 21 && Mathf.Abs(copied[0].m_spawnInterval - 95.2381f) < 0.001f
                                && copied[0].m_groupSizeMax == 3 && data.m_maxSpawned == 20 && data.m_spawnInterval == 100f,
                            "t1722 spawn copy scales population and frequency without compounding or mutating shared rows, run " + run);
                    }
                    // With the third argument true, the prefix must return the original list
                    // untouched.
                    object[] raidArgs = { spawner, spawns, true };
                    prefix.Invoke(null, raidArgs);
                    Check(raidArgs[1] == (object)spawns, "t1722 raids remain unchanged");
                    // Setting the offering count to 0 must make the prefix pass the original list
                    // through on the next call.
                    WorldKeys.Set("pov_mpower_1 0");
                    yield return W(0.3f);
                    object[] resetArgs = { spawner, spawns, false };
                    prefix.Invoke(null, resetArgs);
                    Check(resetArgs[1] == (object)spawns, "t1722 reset removes population bonus immediately");
                }
            }
            finally
            {
                if (hadPower)
                    WorldKeys.Set("pov_mpower_1 " + power);
                else
                    WorldKeys.TestForget("pov_mpower_1");
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  adminworld1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
