/*
 * A coroutine self-test that spawns creatures in front of the player and forces their star level.
 * It compares max health and the level damage factor against a power of the configured per-star
 * multiplier, then samples the drop list hundreds of times per level to check that amounts double
 * per star. It next checks that loot context folds star counts above eight, and models a boss
 * altar summon with two blood runes on a record owned by another peer. Settings it changes are put
 * back afterwards, and every check hands its verdict and message to Check together with the shared
 * bad counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs as a coroutine so the W waits let spawns and level changes settle between checks,
        /// and god mode keeps the player from being hurt by the spawned creatures.
        /// </summary>
        static IEnumerator Stars1029Step(Player p)
        {
            ErrStart();
            // Counts failed checks; it is passed by ref to every Check and summarised at the end.
            int bad = 0;
            Clear(p);
            p.SetGodMode(true);
            Vector3 fwd = RaFwd(p);

            // Star multipliers come from creature rarity only while no level mod is in charge.
            bool rarity = CreatureRarity.Working && !CreatureStars.ForeignLevels;
            Line("  stars1029: rarity working " + rarity + ", star x" + F(RarityRoll.StarHealth.Value, "0.##")
                + "/x" + F(RarityRoll.StarDamage.Value, "0.##") + ", boss x" + F(BossStars.Health.Value, "0.##")
                + "/x" + F(BossStars.Damage.Value, "0.##") + ", max stars " + RarityRoll.MaxStars.Value);
            if (!rarity)
                Line("  ! stars1029: creature rarity is off (vanilla preset or a level mod) - star multipliers are vanilla there");

            // With no rarity modifiers per star, level stars only multiply health and damage.
            var factor = AccessTools.Method(typeof(Attack), "GetLevelDamageFactor");
            // Saved and set to 0 so that stars add no rarity modifiers, which the level check
            // below expects, and the finally restores it.
            int modsPerStar = RarityRoll.ModsPerStar.Value;
            RarityRoll.ModsPerStar.Value = 0;
            try
            {
            // A boss is held to the power law even when creature rarity is off.
            foreach ((string prefab, bool boss) in new[] { ("Greydwarf", false), ("Eikthyr", true) })
            {
                Character mob = RaMob(prefab, p.transform.position + fwd * 14f, 0f);
                List<Character> mobs = new List<Character> { mob };
                // A failed spawn counts as one problem and skips that prefab.
                if (mob == null) { Check(false, "stars1029 " + prefab + " spawned", ref bad); continue; }
                yield return W(1f);
                Calm(mobs);
                float baseH = boss ? BossStars.Health.Value : RarityRoll.StarHealth.Value;
                float baseD = boss ? BossStars.Damage.Value : RarityRoll.StarDamage.Value;
                float base0 = -1f;
                // SetLevel takes stars plus one, so these passes are 0, 2 and 5 stars. The 0★ pass
                // runs first and supplies the health baseline.
                foreach (int level in new[] { 0, 2, 5 })
                {
                    ZDO z = mob.m_nview.GetZDO();
                    z.Set("pt.crar.stars", true);
                    z.Set("pt.crar.manual", true);
                    mob.SetLevel(level + 1);
                    yield return W(0.4f);
                    float hp = mob.GetMaxHealth();
                    // Later health ratios divide by this baseline. If it stays at -1, gotH is 0
                    // and the health check fails.
                    if (level == 0) base0 = hp;
                    // If the per-star health is 2, for example, 5 stars expect 2^5 = 32 times the
                    // 0★ health.
                    float wantH = Mathf.Pow(baseH, level), wantD = Mathf.Pow(baseD, level);
                    float gotH = base0 > 0f ? hp / base0 : 0f;
                    // Calls the private method through reflection on a fresh Attack bound to the
                    // mob. If the method is not found, gotD is -1 and the damage check fails.
                    float gotD = factor != null ? (float)factor.Invoke(new Attack { m_character = (Humanoid)mob }, null) : -1f;
                    Check(CreatureStars.Of(mob) == level && RarityMods.On(mob) == 0 && RuneWard.Of(mob) == null,
                        $"stars1029 {prefab} {level}★ level set (stars {CreatureStars.Of(mob)}, modifiers: {RarityMods.Names(RarityMods.On(mob))}, ward {RuneWard.Of(mob) != null} - expected none)", ref bad);
                    // Health and damage are checked only when rarity drives the multipliers, or
                    // for the boss, which keeps the power law either way.
                    if (rarity || boss)
                    {
                        Check(Mathf.Abs(gotH - wantH) < LumClipMax * wantH,
                            $"stars1029 {prefab} {level}★ max health x{F(gotH, "0.###")} over 0★ (expected x{F(wantH, "0.###")} = {F(baseH, "0.##")}^{level}; {F(hp, "0")} HP)", ref bad);
                        // The vanilla factor is shown only for contrast: 1 + 0.5 × 5 = 3.5 at 5
                        // stars.
                        Check(Mathf.Abs(gotD - wantD) < 0.01f * wantD,
                            $"stars1029 {prefab} {level}★ level damage factor x{F(gotD, "0.###")} (expected x{F(wantD, "0.###")}, not vanilla x{F(1f + 0.5f * level, "0.##")})", ref bad);
                    }
                }
                Gone(mobs);
                yield return W(ArenaBumpsMax);
            }
            }
            finally { RarityRoll.ModsPerStar.Value = modsPerStar; }

            // Vanilla drops double per star: 1, 2 and 4 times the 0★ amount.
            const int yieldRuns = 600;
            {
                // Greydwarf is used if Writhan cannot be spawned.
                Character mob = RaMob("Writhan", p.transform.position + fwd * 14f, 100000f) ?? RaMob("Greydwarf", p.transform.position + fwd * 14f, 100000f);
                List<Character> mobs = new List<Character> { mob };
                yield return W(1f);
                Calm(mobs);
                // A null mob gives a null component here, so no row is found and the failure
                // branch runs.
                CharacterDrop cd = mob != null ? mob.GetComponent<CharacterDrop>() : null;
                // A row that grows per star and is no trophy, preferably one that always drops.
                CharacterDrop.Drop rows = cd?.m_drops?.FirstOrDefault(d => d != null && d.m_prefab != null
                    && d.m_levelMultiplier && !d.m_levelMultiplierNotAmount
                    && d.m_chance >= 1f && !CreatureStars.Trophy(d.m_prefab))
                    ?? cd?.m_drops?.FirstOrDefault(d => d != null && d.m_prefab != null
                        && d.m_levelMultiplier && !d.m_levelMultiplierNotAmount && !CreatureStars.Trophy(d.m_prefab));
                if (rows != null)
                {
                    // Save the live per-prefab tallies before faking them: the test
                    // must leave the rolling average exactly as it found it.
                    Dictionary<int, int> tallies = CharacterDrop.s_pseudoCounter;
                    // ToList copies the pairs, so the snapshot survives the Clear in the finally.
                    List<KeyValuePair<int, int>> saved = tallies.ToList();
                    float calmAvg = -1f;
                    try
                    {
                        // Expected averages are 1, 2 and 4 times the 0★ average, via 1 << level.
                        foreach (int level in new[] { 0, 1, 2 })
                        {
                            mob.SetLevel(level + 1);
                            // One frame passes so the new level is in place before sampling.
                            yield return null;
                            long qty = 0;
                            int pulls = 0;
                            // Each run is one simulated kill. Amounts add to qty, and pulls counts
                            // how many runs produced the row at all.
                            for (int i = 0; i < yieldRuns; i++)
                            {
                                foreach (KeyValuePair<GameObject, int> off in cd.GenerateDropList())
                                    if (off.Key == rows.m_prefab) { qty += off.Value; pulls++; }
                            }
                            // Dividing by runs rather than pulls counts a miss as zero, giving an
                            // average per kill.
                            float avg = qty / (float)yieldRuns;
                            if (level == 0) calmAvg = avg;
                            float wantAvg = calmAvg * (1 << level);
                            // If the 0★ average is 1.5, the 2★ average must lie within 0.15 × 6 =
                            // 0.9 of 6. A 0★ average of zero fails every level.
                            Check(calmAvg > 0f && Mathf.Abs(avg - wantAvg) < 0.15f * wantAvg,
                                $"stars1029 {Utils.GetPrefabName(mob.gameObject)} {level}★ {rows.m_prefab.name} {F(avg, "0.##")} per kill (expected vanilla {F(wantAvg, "0.##")} = 0★ x{1 << level}; drops {pulls}/{yieldRuns})", ref bad);
                        }
                    }
                    finally
                    {
                        // Clearing first also removes keys that sampling added, so only the saved
                        // pairs remain.
                        tallies.Clear();
                        foreach (KeyValuePair<int, int> kv in saved) tallies[kv.Key] = kv.Value;
                    }
                    // A row whose level changes only its chance is logged, not tested.
                    CharacterDrop.Drop doubled = cd.m_drops.FirstOrDefault(d => d != null && d.m_prefab != null && d.m_levelMultiplierNotAmount);
                    if (doubled != null)
                        Line("  stars1029 row with m_levelMultiplierNotAmount: " + doubled.m_prefab.name + " (vanilla doubles only its chance)");
                }
                else Check(false, "stars1029 a creature row that grows with stars (Writhan roots or Greydwarf resin)", ref bad);
                Gone(mobs);
            }

            // Loot stars pin at 8: the 50-star kill must fold to 8.
            Vector3 mine = p.transform.position;
            // The three calls below differ only in their id and star argument, so any difference
            // comes from the star term.
            Heightmap.Biome area = Heightmap.FindBiome(mine);
            var at50 = Loot.LootDrops.KillContext(p, "elite", "stars1029-50", mine, area, 50, 50, "Greydwarf", 0f, false, false, false);
            var at8 = Loot.LootDrops.KillContext(p, "elite", "stars1029-8", mine, area, 50, 8, "Greydwarf", 0f, false, false, false);
            var at4 = Loot.LootDrops.KillContext(p, "elite", "stars1029-4", mine, area, 50, 4, "Greydwarf", 0f, false, false, false);
            // Any star count above the cap must give the same quantity and rarity as 8 stars.
            Check(Mathf.Approximately(at50.Quantity, at8.Quantity) && Mathf.Approximately(at50.Rarity, at8.Rarity),
                "stars1029 PoV loot 50★ quantity x" + F(at50.Quantity, "0.###") + " rarity +" + F(at50.Rarity, "0.###")
                + " = 8★ x" + F(at8.Quantity, "0.###") + " +" + F(at8.Rarity, "0.###"), ref bad);
            // Below the cap the star term still moves rarity.
            Check(at8.Rarity > at4.Rarity,
                "stars1029 PoV loot still grows below the cap: 4★ rarity +" + F(at4.Rarity, "0.###")
                + " < 8★ +" + F(at8.Rarity, "0.###") + " (increased per star)", ref bad);
            // LootStars must clamp large counts to 8 and pass small ones through unchanged.
            Check(CreatureStars.LootStars(50) == 8 && CreatureStars.LootStars(3) == 3,
                "stars1029 LootStars(50) = 8, LootStars(3) = 3", ref bad);

            // BossAltarBlood: blood runes on an altar star the boss it summons.
            // The spawn delay is skipped by calling DelayedSpawnBoss directly.
            GameObject altarPrefab = null;
            // The first pass looks for a networked prefab with a summoning bowl for Eikthyr, and
            // the second accepts any summoning bowl.
            foreach (GameObject obj in ZNetScene.instance.m_prefabs)
            {
                OfferingBowl bowl = obj != null && obj.GetComponent<ZNetView>() != null
                    ? obj.GetComponentInChildren<OfferingBowl>(true) : null;
                if (bowl != null && BossAltarBlood.Summons(bowl) && bowl.m_bossPrefab.name == "Eikthyr")
                { altarPrefab = obj; break; }
            }
            if (altarPrefab == null)
            {
                foreach (GameObject obj in ZNetScene.instance.m_prefabs)
                {
                    OfferingBowl bowl = obj != null && obj.GetComponent<ZNetView>() != null
                        ? obj.GetComponentInChildren<OfferingBowl>(true) : null;
                    if (bowl != null && BossAltarBlood.Summons(bowl)) { altarPrefab = obj; break; }
                }
            }
            if (altarPrefab == null)
            {
                Line("  stars1029 SKIP: no networked boss altar prefab to model the summon (the rune path is not covered here)");
            }
            else
            {
                Vector3 spot = RaGround(p.transform.position + fwd * 10f);
                // The altar is instantiated straight from the prefab and destroyed through
                // ZNetScene at the end.
                GameObject alt = UnityEngine.Object.Instantiate(altarPrefab, spot, Quaternion.identity);
                yield return W(1f);
                var altar = alt.GetComponentInChildren<OfferingBowl>(true);
                var annot = altar != null ? altar.GetComponentInParent<ZNetView>() : null;
                // The blood count lives on the record, so a missing bowl or an invalid view is a
                // failure.
                if (altar == null || annot == null || !annot.IsValid())
                    Check(false, "stars1029 altar " + altarPrefab.name + " has a valid record", ref bad);
                else
                {
                    ZDO canz = annot.GetZDO();
                    canz.Set(MonolithBoss.Altar.Stand.BloodKey, 2);
                    long mine2 = ZDOMan.GetSessionID();
                    canz.SetOwner(mine2 + 777); // so the record round-trip is provable
                    // Count must read both runes from the record even though this peer no longer
                    // owns it.
                    Check(!annot.IsOwner() && BossAltarBlood.Count(altar) == 2,
                        "stars1029 altar " + altarPrefab.name + ": 2 runes inside, record owned by another peer", ref bad);
                    string want = altar.m_bossPrefab.name;
                    Vector3 at = spot + fwd * 8f;
                    // A boss unlocking this second would star too (which is not under test).
                    bool was = BossStars.AfterFirstKill.Value;
                    // Restored right after the direct call below.
                    BossStars.AfterFirstKill.Value = false;
                    // Pointing the spawn point 8 m past the altar gives a spot where the spawned
                    // boss can be found by distance.
                    AccessTools.Field(typeof(OfferingBowl), "m_bossSpawnPoint").SetValue(altar, at);
                    // Reflection wraps a thrown exception, so the inner message is reported when
                    // there is one.
                    try { AccessTools.Method(typeof(OfferingBowl), "DelayedSpawnBoss").Invoke(altar, null); }
                    catch (Exception e) { Check(false, "stars1029 DelayedSpawnBoss: " + (e.InnerException ?? e).Message, ref bad); }
                    BossStars.AfterFirstKill.Value = was;
                    // Let the spawn land.
                    yield return W(0.5f);
                    // Matches by prefab name without "(Clone)", taking the nearest to the spawn
                    // point so that a farther boss of the same kind is not picked.
                    Character boss = Character.GetAllCharacters().Where(c => c.gameObject.name.Replace("(Clone)", "") == want)
                        .OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();
                    // Spending the blood must not depend on who owns the altar's record.
                    int starred = Mathf.Min(2, BossStars.Cap);
                    // The boss must carry two stars, or the cap if that is lower.
                    Check(boss != null && CreatureStars.Of(boss) == starred, "stars1029 " + want
                        + " from the altar with 2 blood runes: " + (boss != null ? CreatureStars.Of(boss) + "★" : "not spawned")
                        + " (expected " + starred + "★ even though the record changed hands)", ref bad);
                    // The runes must be used up, and this peer must hold the record again after
                    // clearing them.
                    Check(BossAltarBlood.Count(altar) == 0 && annot.IsOwner(), "stars1029 runes spent (" + BossAltarBlood.Count(altar)
                        + " left, expected 0), the record taken back to clear them (" + annot.IsOwner() + ")", ref bad);
                    if (boss != null) Gone(new List<Character> { boss });
                }
                // Runs whether or not the record was valid, so the altar never outlives the test.
                if (alt != null) ZNetScene.instance.Destroy(alt);
            }

            // Reports OK only when no check failed.
            Line(bad == 0 ? "stars1029: OK" : "stars1029: " + bad + " problem(s)");
            Line("  errors: " + ErrStop());
        }
    }
}
