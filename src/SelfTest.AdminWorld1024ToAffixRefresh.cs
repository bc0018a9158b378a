/*
 * Runs in-game checks as coroutines, each clearing state, driving live game systems and printing
 * result lines. Every step opens with ErrStart and, in the first two, ends by printing its problem
 * count beside ErrStop's result. A Tally is handed by ref to each check call, so failures add up
 * across yields. World flags are saved before a step changes them and put back in finally blocks.
 * Item checks draw rolls from seeded random generators, and the refresh step sends an edited item
 * through the inventory's save and load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// Throwaway self-checks for verifying game behaviour the way the spec states it.
    public static partial class SelfTest
    {
        /// <summary>
        /// Counts failed checks for one step; every check call in the step adds to this one object,
        /// which lives across the coroutine's yields.
        /// </summary>
        partial class Tally { }

        /// <summary>
        /// Lists ghost-like character prefabs, proves that killing the Mist Mother sets only its
        /// own defeat key, then proves that one offering scales spawn rows by 5% without
        /// compounding and without touching raids.
        /// </summary>
        static IEnumerator AdminWorld1024Step(Player p)
        {
            Tally tally = new Tally();
            ErrStart();
            Clear(p);
            Rows();

            // Logs health, faction, fire and blunt modifiers and component names for any character
            // prefab whose lowercased name hints at a ghost; nothing here is counted as a pass or
            // failure.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                string lower = prefab.name.ToLowerInvariant();
                Character c = prefab.GetComponent<Character>();
                if (c == null) continue;
                if (lower.Contains("ghost") || lower.Contains("spirit") || lower.Contains("spect") ||
                    lower.Contains("wraith") || lower.Contains("shade"))
                    Line(string.Format("  ghost candidate {0}: health {1}, faction {2}, fire {3}, blunt {4}, components {5}",
                        prefab.name, c.m_health, c.m_faction, c.m_damageModifiers.m_fire, c.m_damageModifiers.m_blunt,
                        string.Join(",", prefab.GetComponents<Component>().Where(x => x != null).Select(x => x.GetType().Name))));
            }

            ZoneSystem zones = ZoneSystem.instance;
            // Both keys are recorded first so the finally block can return the world to exactly
            // the progress it had.
            bool oldQueen = zones.GetGlobalKey("defeated_queen");
            bool oldMistMother = zones.GetGlobalKey("defeated_mistmother");
            Character mistMother = null;
            try
            {
                // Both keys are cleared so that a key already set before the kill cannot decide
                // either check below.
                zones.RemoveGlobalKey("defeated_queen");
                zones.RemoveGlobalKey("defeated_mistmother");
                yield return W(ArenaBumpsMax);
                // Spawns the boss 25 units in front of the player, facing back toward the player.
                mistMother = RcSpawn("PT_MistMother", p.transform.position + p.transform.forward * 25f,
                    -p.transform.forward);
                yield return W(1f);
                Check(mistMother != null && mistMother.m_defeatSetGlobalKey == "defeated_mistmother",
                    "t1738 Mist Mother has its own defeat key", ref tally);
                if (mistMother != null)
                {
                    // The hit is aimed at the boss's centre and credited to the player, so the
                    // kill counts as a real kill by the player.
                    HitData hit = new HitData { m_point = mistMother.GetCenterPoint() };
                    // Ten million damage is meant to kill in one hit whatever the boss's health.
                    hit.m_damage.m_damage = 10000000f;
                    hit.SetAttacker(p);
                    mistMother.Damage(hit);
                    // Polls up to 60 times at 0.2 s, about 12 seconds, and stops as soon as the
                    // defeat key appears.
                    for (int i = 0; i < 60 && !zones.GetGlobalKey("defeated_mistmother"); i++)
                        yield return W(0.2f);
                    Check(zones.GetGlobalKey("defeated_mistmother"),
                        "t1738 actual Mist Mother kill sets its defeat key", ref tally);
                    Check(!zones.GetGlobalKey("defeated_queen"),
                        "t1738 actual Mist Mother kill does not unlock Queen progression", ref tally);
                }
            }
            finally
            {
                // The spawned boss is destroyed and both keys are restored even when a check above
                // throws.
                if (mistMother != null) ZNetScene.instance.Destroy(mistMother.gameObject);
                if (oldQueen) zones.SetGlobalKey("defeated_queen"); else zones.RemoveGlobalKey("defeated_queen");
                if (oldMistMother) zones.SetGlobalKey("defeated_mistmother");
                else zones.RemoveGlobalKey("defeated_mistmother");
            }

            // Remembers whether the offering key existed and its old value, for the finally block
            // below.
            bool had1 = WorldKeys.Get("pov_mpower_1", out string was1);
            try
            {
                WorldKeys.Set("pov_mpower_1 1");
                yield return W(ArenaBumpsMax);
                // With one offering the population multiplier for Black Forest in Black Forest
                // must be exactly 1.05.
                Check(Mathf.Abs(MonsterPower.Population(Heightmap.Biome.BlackForest, Heightmap.Biome.BlackForest) - 1.05f) < 0.0001f,
                    "t1722 one offering adds exactly 5% population", ref tally);
                SpawnSystem spawn = UnityEngine.Object.FindObjectOfType<SpawnSystem>();
                Check(spawn != null, "t1722 live spawn system exists", ref tally);
                if (spawn != null)
                {
                    // A spawn row built by hand gives known numbers: 20 maximum, 100 s interval
                    // and groups of 1 to 3.
                    SpawnSystem.SpawnData row = new SpawnSystem.SpawnData
                    {
                        m_prefab = ZNetScene.instance.GetPrefab("Greydwarf"),
                        m_biome = Heightmap.Biome.BlackForest,
                        m_maxSpawned = 20,
                        m_spawnInterval = 100f,
                        m_groupSizeMin = 1,
                        m_groupSizeMax = 3
                    };
                    List<SpawnSystem.SpawnData> original = new List<SpawnSystem.SpawnData> { row };
                    // The patch class is nested inside MonsterPower and reached through
                    // reflection, so its Prefix is called directly without spawning anything.
                    Type spawnPatch = AccessTools.Inner(typeof(MonsterPower), "PopulationSpawns");
                    MethodInfo populationPrefix = AccessTools.Method(spawnPatch, "Prefix");
                    // Two passes over the same original list prove there is no compounding: 20 ×
                    // 1.05 gives 21 each time, 100 / 1.05 ≈ 95.238 s each time, and the row keeps
                    // 20 and 100.
                    for (int run = 0; run < 2; run++)
                    {
                        // The list sits in slot 1 of the argument array, and the patch's
                        // replacement list is read back from that slot after Invoke returns.
                        object[] call = { spawn, original, false };
                        populationPrefix.Invoke(null, call);
                        List<SpawnSystem.SpawnData> scaled = (List<SpawnSystem.SpawnData>)call[1];
                        Check(!ReferenceEquals(scaled, original) && scaled[0].m_maxSpawned == 21 &&
                            Mathf.Abs(scaled[0].m_spawnInterval - 95.2380981f) < 0.001f &&
                            scaled[0].m_groupSizeMax == 3 && row.m_maxSpawned == 20 && row.m_spawnInterval == 100f,
                            "t1722 spawn copy scales population and frequency without compounding or mutating shared rows, run " + run,
                            ref tally);
                    }
                    // With the third argument true the prefix must hand back the very same list.
                    object[] raidCall = { spawn, original, true };
                    populationPrefix.Invoke(null, raidCall);
                    Check(ReferenceEquals(raidCall[1], original), "t1722 raids remain unchanged", ref tally);
                    // Dropping the offering to zero must stop the scaling at the next call, with
                    // no copy made.
                    WorldKeys.Set("pov_mpower_1 0");
                    yield return W(ArenaBumpsMax);
                    object[] reset = { spawn, original, false };
                    populationPrefix.Invoke(null, reset);
                    Check(ReferenceEquals(reset[1], original), "t1722 reset removes population bonus immediately", ref tally);
                }
            }
            finally
            {
                // Restores the old offering value, or forgets the key if it was never set.
                if (had1) WorldKeys.Set("pov_mpower_1 " + was1); else WorldKeys.TestForget("pov_mpower_1");
            }

            Clear(p);
            Rows();
            Line("  adminworld1024: " + (tally.bad == 0 ? "OK" : tally.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Checks craft levels against biome levels, then the burning-speed modifier's effect on
        /// burns, its tooltip line, its three catalogue affixes and which gear may roll them.
        /// </summary>
        static IEnumerator Affix1029Step(Player p)
        {
            Tally tally = new Tally();
            ErrStart();

            // Craft levels follow the level of the biome each item belongs to.
            LootCatalog.Ensure();
            // Each listed item's craft level must equal the level of the biome paired with it.
            foreach ((string prefab, Heightmap.Biome biome) in new[]
            {
                ("HelmetBerserkerHood", Heightmap.Biome.BlackForest),
                ("AxeBronze", Heightmap.Biome.BlackForest),
                ("CrossbowArbalest", Heightmap.Biome.Mistlands),
                ("ArmorLeatherChest", Heightmap.Biome.Meadows)
            })
            {
                // Items this game build lacks are reported and skipped rather than counted as
                // failures.
                if (ObjectDB.instance.GetItemPrefab(prefab) == null) { Line("  SKIP " + prefab + ": no such item"); continue; }
                int craft = CraftLevel.OfPrefab(prefab), rank = BiomeLevels.Of(biome);
                Check(craft == rank, "craft level " + prefab + ": " + craft + " (expected " + rank + ", " + biome + ")", ref tally);
            }

            // Faster burning: more damage per second, a shorter burn, the same total.
            Rows();
            yield return W(ArenaBumpsMax);
            DamagingAilments.Prepare(Subject.Burning, null, p, 100f, null, out float baseBurn, out float baseDuration);
            // Adds +46% damage-over-time speed that applies only to burning.
            Rows(new Mod(Stat.DamageOverTimeSpeedPct, .46f) { Overs = new[] { Subject.Burning } });
            yield return W(ArenaBumpsMax);
            float rate = DamagingAilments.Rate(p, Subject.Burning);
            DamagingAilments.Prepare(Subject.Burning, null, p, 100f, null, out float burn, out float duration);
            float burnBefore = Drain(baseBurn, baseDuration, out float paidBefore),
                burnAfter = Drain(burn, duration, out float paidAfter);
            // Worked example: a burn of 10 per second for 4 s becomes 14.6 per second for about
            // 2.74 s, and the total stays 40.
            Check(Mathf.Abs(rate - 1.46f) < .01f,
                string.Format("rate with +46% burning damage over time speed: {0:0.###} (expected 1.46)", rate), ref tally);
            Check(baseBurn > 0 && Mathf.Abs(burn / baseBurn - 1.46f) < .015f,
                string.Format("burning per second {0:0.##} -> {1:0.##} (x{2:0.###}, expected x1.46)", baseBurn, burn,
                    baseBurn > 0 ? burn / baseBurn : 0), ref tally);
            Check(baseDuration > 0 && Mathf.Abs(baseDuration / duration - 1.46f) < .015f,
                string.Format("burning duration {0:0.##} s -> {1:0.##} s (expected / 1.46)", baseDuration, duration), ref tally);
            Check(burnBefore > 0 && Mathf.Abs(burnAfter / burnBefore - 1f) <= .01f,
                string.Format("total burning damage {0:0.#} -> {1:0.#} ({2:+0.##;-0.##}%, expected ±1%), paid over {3:0.##} s -> {4:0.##} s",
                    burnBefore, burnAfter, burnBefore > 0 ? (burnAfter / burnBefore - 1) * 100 : 0, paidBefore, paidAfter), ref tally);

            // Poisoning is untouched by a burning-only row.
            DamagingAilments.Prepare(Subject.Poisoning, null, p, 100f, null, out float basePoison, out float baseDur2);
            // The poison baseline was taken with the burning row still active; clearing rows and
            // measuring again shows whether that row leaked into poisoning.
            Rows();
            yield return W(ArenaBumpsMax);
            DamagingAilments.Prepare(Subject.Poisoning, null, p, 100f, null, out float poison, out float dur2);
            Check(Mathf.Abs(basePoison - poison) < .01f && Mathf.Abs(baseDur2 - dur2) < .01f,
                string.Format("poison untouched by a burning row: {0:0.##}/s {1:0.##} s vs {2:0.##}/s {3:0.##} s",
                    poison, dur2, basePoison, baseDur2), ref tally);

            // The tooltip line, and each affix loaded.
            Line("  line: «" + ItemTooltip.StripTags(StatText.DescribeMod(
                new Mod(Stat.DamageOverTimeSpeedPct, .10f) { Overs = new[] { Subject.Burning } })) + "»");
            // The same three ids drive both the catalogue checks and the gear-fit checks below.
            string[] ids = { "weapon.burning-speed", "ring.burning-speed", "jewel.burning-speed" };
            foreach (string id in ids)
            {
                LootCatalog.AffixDef d = LootCatalog.Find(id);
                // Each affix must be enabled for generation and carry exactly one
                // DamageOverTimeSpeedPct modifier.
                Check(d != null && d.Generation && d.Mods.Count == 1 && d.Mods[0].Stat == Stat.DamageOverTimeSpeedPct,
                    id + ": loaded" + (d == null ? Problem(id) : ""), ref tally);
            }

            // Which gear each affix fits, and what rare rolls at level 140 give: weapons, the ring and the jewel
            // draw their own; armour and shields draw none.
            System.Random rng = new System.Random(1029);
            (string prefab, string expectSole)[] fits =
            {
                ("SwordIron", "weapon.burning-speed"),
                ("StaffFireball", "weapon.burning-speed"),
                ("PT_Ring_Fire", "ring.burning-speed"),
                ("PT_Jewel_StormKnot", "jewel.burning-speed"),
                ("ArmorIronChest", null),
                ("ShieldBanded", null)
            };
            foreach ((string prefab, string expect) in fits)
            {
                ItemDrop.ItemData probe = Item(prefab);
                if (probe == null) { Line("  SKIP " + prefab + ": no prefab"); continue; }
                ItemTags tags = ItemTags.Of(probe);
                // An affix counts as fitting if it fits the item's tags at any of levels 10, 80 or
                // 140.
                List<string> fitting = ids.Where(id =>
                {
                    LootCatalog.AffixDef d = LootCatalog.Find(id);
                    return d != null && new[] { 10, 80, 140 }.Any(l => d.Fits(tags, l));
                }).ToList();
                bool expectNone = expect == null;
                // The expected affix must be the only one that fits; where none is expected,
                // nothing may fit.
                bool shape = expectNone ? fitting.Count == 0 : fitting.Count == 1 && fitting[0] == expect;
                // Four hundred rare rolls at level 140 show whether the expected affix really
                // appears and no other burning-speed affix does.
                int own = 0, other = 0, trials = 400;
                for (int i = 0; i < trials; i++)
                {
                    ItemDrop.ItemData item = Item(prefab);
                    LootRoller.Generate(item, 140, ItemRarity.Rare, 0f, rng, "selftest", out _);
                    GearEnvelope env = GearEnvelope.Of(item);
                    if (env != null) foreach (GearEnvelope.Affix x in env.Affixes)
                        {
                            if (x.Def == expect) own++;
                            else if (ids.Contains(x.Def)) other++;
                        }
                }
                // Where an affix is expected it must appear at least once and the others never;
                // otherwise none may appear.
                bool rolled = expectNone ? own == 0 && other == 0 : own > 0 && other == 0;
                Check(shape && rolled,
                    prefab + " [" + tags + "]: fits " + (fitting.Count > 0 ? string.Join(AgComma, fitting) : AgNone) +
                    " (expected " + (expect ?? AgNone) + "); in " + trials + " rare rolls at level 140 - " +
                    (expect ?? "burning-speed") + " x" + own + ", other burning-speed x" + other, ref tally);
            }

            Rows();
            Line("  affix1029: " + (tally.bad == 0 ? "OK" : tally.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Shows that refreshing a stored affix pulls a value beyond its tier's top back to that
        /// top, leaves values on the ladder alone, stamps the item, skips items from older builds
        /// and also runs on inventory load.
        /// </summary>
        static IEnumerator AffixRefreshStep(Player p)
        {
            Tally tally = new Tally();
            ErrStart();
            System.Random rng = new System.Random(1202);
            Clear(p);
            yield return new WaitForSeconds(ArenaBumpsMax);

            // A rare iron sword with a one-line property whose tier has a step.
            ItemDrop.ItemData item = null;
            GearEnvelope env = null;
            LootCatalog.TierDef freshTier = null;
            LootCatalog.AffixDef affix = null;
            int index = -1;
            // Tries up to 30 rare swords, keeping the first affix with one modifier, a known tier
            // and a positive step; each unsuitable probe is taken back out of the inventory.
            for (int attempt = 0; attempt < 30 && item == null; attempt++)
            {
                ItemDrop.ItemData probe = GiveRaw(p, "SwordIron");
                if (probe == null) break;
                if (!LootRoller.Generate(probe, 140, ItemRarity.Rare, 0f, rng, "selftest", out _))
                {
                    p.GetInventory().RemoveItem(probe);
                    continue;
                }
                probe.m_customData.Remove("pt.unid");
                GearEnvelope e = GearEnvelope.Of(probe);
                if (e != null) for (int i = 0; i < e.Affixes.Count; i++)
                    {
                        LootCatalog.AffixDef def = LootCatalog.Find(e.Affixes[i].Def);
                        LootCatalog.TierDef tier = def == null ? null : def.Tier(e.Affixes[i].Tier);
                        if (def == null || tier == null || tier.Step <= 0 || def.Mods.Count != 1 || e.Affixes[i].Mods.Count != 1) continue;
                        item = probe; env = e; affix = def; freshTier = tier; index = i;
                        break;
                    }
                if (item == null) p.GetInventory().RemoveItem(probe);
            }
            Check(item != null, "a rare iron sword with a one-line property of a known tier made", ref tally);
            // Without a usable item the remaining checks cannot run, so the step ends here.
            if (item == null) { Line("FAIL affixrefresh1202"); yield break; }
            Check(!string.IsNullOrEmpty(LootCatalog.Stamp), "the catalogue carries a mark: " + LootCatalog.Stamp, ref tally);

            GearEnvelope.Affix kept = env.Affixes[index];
            GearEnvelope.RawMod km = kept.Mods[0];
            float mult = LootRoller.MultFor(affix, ItemTags.Of(item)), scale = affix.Mods[0].Scale;
            // The roll is set five steps past the tier's maximum; atMax is the value a refresh
            // should bring it back to.
            float beyond = LootRoller.Final(freshTier.Max + freshTier.Step * 5, mult, freshTier.Step);
            float atMax = LootRoller.Final(freshTier.Max, mult, freshTier.Step);
            // The stored value is always the rolled number times the modifier's scale, matching
            // how the refresh results are checked.
            km.Rolled = beyond; km.Value = beyond * scale;
            // Clearing extension 1 removes the catalogue stamp, so the item looks unrefreshed
            // before being written back.
            env.Extensions[1] = null; env.Write(item);

            // An item from an older build keeps its numbers and gains nothing, whatever the catalogue says now.
            ItemDrop.ItemData old = item.Clone();
            // The clone gets its own dictionary so marking it as old leaves the original item's
            // data alone.
            old.m_customData = new Dictionary<string, string>(item.m_customData);
            old.m_customData["pt.born"] = "1";
            float keptRolled = GearEnvelope.Of(old).Affixes[index].Mods[0].Rolled;
            Check(!AffixRefresh.Refresh(old) && GearEnvelope.Of(old).Affixes[index].Mods[0].Rolled == keptRolled &&
                GearEnvelope.Of(old).Extensions[1] == env.Extensions[1],
                "an old roll and its catalogue stamp survive refresh", ref tally);

            // The first pass brings the number to the ladder's top and stamps the item.
            bool changed = AffixRefresh.Refresh(item);
            GearEnvelope after = GearEnvelope.Of(item);
            GearEnvelope.RawMod nm = after.Affixes[index].Mods[0];
            Check(changed && Mathf.Abs(nm.Rolled - atMax) < 1e-3f && Mathf.Abs(nm.Value - atMax * scale) < 1e-5f,
                string.Format("{0} {1} (x{2}): a number beyond the ladder ({3}) comes back to its top ({4}): " +
                    "rolled {5}, value {6}", kept.Def, kept.Tier, mult, beyond, atMax, nm.Rolled, nm.Value), ref tally);
            Check(after.Extensions[1] == LootCatalog.Stamp, "the item carries the catalogue's mark", ref tally);

            // And the second pass has nothing left to do.
            Check(!AffixRefresh.Refresh(item), "the second pass changes nothing", ref tally);

            // A number that is on the ladder stays where it was, though the item carries an older mark.
            int steps = Mathf.RoundToInt((freshTier.Max - freshTier.Min) / freshTier.Step);
            float middle = LootRoller.Final(freshTier.Min + freshTier.Step * (steps / 2), mult, freshTier.Step);
            nm.Rolled = middle; nm.Value = middle * scale;
            after.Extensions[1] = null; after.Write(item);
            // Refresh should return false here because the number is already on the ladder, yet
            // the check below still expects the fresh stamp.
            bool unchanged = AffixRefresh.Refresh(item);
            GearEnvelope.RawMod kept2 = GearEnvelope.Of(item).Affixes[index].Mods[0];
            Check(!unchanged && Mathf.Abs(kept2.Rolled - middle) < 1e-3f && GearEnvelope.Of(item).Extensions[1] == LootCatalog.Stamp,
                string.Format("a number on the ladder ({0}) stays: {1}, marked", middle, kept2.Rolled), ref tally);

            // And the inventory's own load carries it too, so the generator's own bringing-up isn't the only
            // thing that is checked - the item comes out off a save and the number is back on the ladder.
            GearEnvelope current = GearEnvelope.Of(item);
            // The number is put beyond the ladder again and the stamp cleared, so only the load
            // path can repair it.
            current.Affixes[index].Mods[0].Rolled = beyond;
            current.Affixes[index].Mods[0].Value = beyond * scale;
            current.Extensions[1] = null; current.Write(item);
            string name = item.m_shared.m_name;
            // Refreshed is a running count; the load must raise it by exactly one.
            int before = AffixRefresh.Refreshed;
            Inventory inventory = p.GetInventory();
            ZPackage package = new ZPackage(); // the save's own reader and writer
            // Saves the inventory into a package, rewinds it and loads it back, as a real save and
            // load would.
            inventory.Save(package);
            package.SetPos(0);
            inventory.Load(package);
            ItemDrop.ItemData came = null;
            // The first item with the sword's name that still has affix data is taken as the
            // reloaded one.
            foreach (ItemDrop.ItemData i in inventory.GetAllItems())
                if (i.m_shared.m_name == name && GearEnvelope.Of(i) != null) { came = i; break; }
            GearEnvelope reloaded = came == null ? null : GearEnvelope.Of(came);
            // Guards against an item that came back with fewer affixes than the index points to.
            GearEnvelope.RawMod rm = reloaded != null && reloaded.Affixes.Count > index ? reloaded.Affixes[index].Mods[0] : null;
            Check(rm != null && Mathf.Abs(rm.Rolled - atMax) < 1e-3f && reloaded.Extensions[1] == LootCatalog.Stamp &&
                AffixRefresh.Refreshed == before + 1,
                "an inventory's load brings the numbers to the catalogue: " + (rm == null ? "item lost" : rm.Rolled + "")
                    + string.Format(", refreshed {0}", AffixRefresh.Refreshed - before), ref tally);

            // This step prints a single PASS or FAIL line instead of the summary and error lines
            // the other steps print.
            Line(tally.bad == 0 ? "PASS affixrefresh1202" : string.Format("FAIL affixrefresh1202 ({0})", tally.bad));
        }
    }
}
