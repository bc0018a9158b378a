/*
 * Runs a chain of in-game checks as a coroutine that yields between steps: static difficulty
 * factors, live per-stage factors, pack sizes after density adjustment, a three-phase boss
 * handover, a forced boss star from an altar summon, and restoring a dungeon end-cap room twice.
 * Each check hands its outcome and a message to F together with a shared tally passed by ref,
 * and the final line reports how many problems that tally holds. A snapshot of networked objects
 * taken before any spawning lets the finally block remove only what this run created near the
 * arena or the sky point, and then move the player back to where they started.
 */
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
        /// Coroutine for the whole run; it takes the player only to read the start position and
        /// facing, to check unique keys, and to return them home at the end.
        /// </summary>
        private static IEnumerator World1023Step(Player p)
        {
            // Paired with ErrStop at the very end, whose result is printed as the run's error
            // line.
            ErrStart();
            // Only bad is set and read here; it starts at zero, each check receives the tally by
            // ref, and the summary prints FAIL with this count when it is not zero.
            Acc tally;
            tally.bad = 0;
            ZNetScene scene = ZNetScene.instance;
            ZoneSystem zones = ZoneSystem.instance;
            Vector3 home = p.transform.position;
            // Centre is the arena point when one is set and not the zero vector, otherwise the
            // player's start position; both cleanups measure distance from it.
            Vector3 centre = arena.HasValue && arena.Value != Vector3.zero ? arena.Value : home;
            Line("  worldclean: removed " + WorldClean1023(centre) + " leftovers of earlier world1023 runs");
            // Every networked object present before the run is kept here, so the final sweep never
            // deletes something that already existed, however close it is.
            HashSet<ZNetView> before = new HashSet<ZNetView>(UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None));
            // A point high above the centre where the dungeon room is built, away from terrain and
            // existing structures; the cleanup also sweeps within 150 units of it.
            Vector3 sky = centre + new Vector3(70f, 1500f, 0f);
            try
            {
                // The indices 2, 3 and 4 below pick swamp, mountain and plains entries out of the
                // default profile's Health and Damage arrays.
                EnemyDifficulty.Profile ladder = EnemyDifficulty.Defaults();
                int swamp = 2;
                int mountain = 3;
                int plains = 4;
                F(Near(ladder.Health[plains], 3.28f) && Near(ladder.Health[swamp], 1.35f) && Near(ladder.Damage[swamp], 0.99f) && Near(ladder.Health[mountain], 2.052f) && Near(ladder.Damage[mountain], 1.35f),
                    string.Format("t1698 factory ladder: plains hp {0}, swamp hp/dmg {1}/{2}, mountain hp/dmg {3}/{4} (expected 3.28, 1.35/0.99, 2.052/1.35)",
                        ladder.Health[plains], ladder.Health[swamp], ladder.Damage[swamp], ladder.Health[mountain], ladder.Damage[mountain]), ref tally);

                var steps = new (EnemyDifficulty.Stage, bool, float)[]
                {
                    (EnemyDifficulty.Stage.Plains, true, 3.28f),
                    (EnemyDifficulty.Stage.Swamp, true, 1.35f),
                    (EnemyDifficulty.Stage.Swamp, false, 0.99f),
                    (EnemyDifficulty.Stage.Mountain, true, 2.052f),
                    (EnemyDifficulty.Stage.Mountain, false, 1.35f)
                };
                // Each entry holds a stage, whether it is the health factor (true) or the damage
                // factor (false), and the raw default factor expected for that pair.
                foreach (var (stage, health, factor) in steps)
                {
                    float live = EnemyDifficulty.StageFactor(stage, health);
                    // SystemOn does not change inside the loop, so when it is off the first entry
                    // logs one skip line and the loop stops without checking any stage.
                    if (!EnemyDifficulty.SystemOn)
                    {
                        Line(string.Format("  t1698 live {0} {1}: SKIP, ladder off (vanilla preset)", stage, health ? "hp" : "dmg"));
                        break;
                    }
                    // The raw default passes through Soften for the current preset, so the check
                    // matches the live value within 0.01 rather than the unsoftened ladder figure.
                    float want = EnemyDifficulty.Soften(factor, health);
                    F(Mathf.Abs(live - want) < 0.01f,
                        string.Format("t1698 live {0} {1}: {2:0.###} (expected {3:0.###} = {4} at this preset's scale; a host's hand-edited value shows here)",
                            stage, health ? "health" : "damage", live, want, factor), ref tally);
                }

                // The lookup uses the prefab name GoblinKing, and the message reports that value
                // under the name Yagluth.
                F(Near(EnemyDifficulty.BossHealthFactor("Bonemass"), ArenaFlat) && Near(EnemyDifficulty.BossHealthFactor("GoblinKing"), ArenaFlat) && Near(EnemyDifficulty.BossHealthFactor("Eikthyr"), 1f),
                    string.Format("t1698 boss health: Bonemass ×{0}, Yagluth ×{1}, Eikthyr ×{2} (expected 1.2, 1.2, 1)",
                        EnemyDifficulty.BossHealthFactor("Bonemass"), EnemyDifficulty.BossHealthFactor("GoblinKing"), EnemyDifficulty.BossHealthFactor("Eikthyr")), ref tally);

                GameObject seeker = scene.GetPrefab("Seeker");
                GameObject greyling = scene.GetPrefab("Greyling");
                if (seeker == null || greyling == null)
                {
                    Line("  t1698 packs: SKIP, no Seeker/Greyling");
                }
                else
                {
                    // Both entries start as plain 2..4 packs; Apply changes their fields in place,
                    // and the checks below read the results back from the same objects.
                    SpawnSystem.SpawnData mist = new SpawnSystem.SpawnData { m_prefab = seeker, m_biome = Heightmap.Biome.Mistlands, m_groupSizeMin = 2, m_groupSizeMax = 4, m_maxSpawned = 3, m_spawnInterval = 100f };
                    SpawnSystem.SpawnData meadow = new SpawnSystem.SpawnData { m_prefab = greyling, m_biome = Heightmap.Biome.Meadows, m_groupSizeMin = 2, m_groupSizeMax = 4, m_maxSpawned = 3, m_spawnInterval = 100f };
                    SpawnDensity.Apply(mist);
                    SpawnDensity.Apply(meadow);
                    // Density is clamped to 0.25..3 and defaults to 1 when the setting is missing.
                    // For example, density 2 gives Lerp(1, 2, 0.5) = 1.5, so top = RoundToInt(6) =
                    // 6 and the expected Mistlands maximum is RoundToInt(7.8) = 8; density 0.5
                    // gives top 3 and maximum 4.
                    float density = SpawnDensity.Density != null ? Mathf.Clamp(SpawnDensity.Density.Value, 0.25f, 3f) : 1f;
                    // At density 1 the top stays 4, which puts the expected Mistlands maximum at
                    // RoundToInt(5.2) = 5. The Max keeps the top from falling below 2.
                    int top = density == 1f ? 4 : Mathf.Max(2, Mathf.RoundToInt(4f * Mathf.Lerp(1f, density, 0.5f)));
                    // With the ladder off, only the Mistlands minimum is checked, and it must
                    // still be 2.
                    if (!EnemyDifficulty.SystemOn)
                    {
                        F(mist.m_groupSizeMin == 2, string.Format("t1698 Mistlands pack on the vanilla preset: {0}..{1} (expected unchanged)", mist.m_groupSizeMin, mist.m_groupSizeMax), ref tally);
                    }
                    else
                    {
                        F(mist.m_groupSizeMin == 3 && mist.m_groupSizeMax == Mathf.RoundToInt(top * 1.3f) && meadow.m_groupSizeMin == 2 && meadow.m_groupSizeMax == 4,
                            string.Format("t1698 packs 2..4 at density {0}: Mistlands {1}..{2}, Meadows {3}..{4} (expected 3..{5}, 2..4)",
                                density, mist.m_groupSizeMin, mist.m_groupSizeMax, meadow.m_groupSizeMin, meadow.m_groupSizeMax, Mathf.RoundToInt(top * 1.3f)), ref tally);
                    }
                    Heightmap.Biome[] lands = new Heightmap.Biome[]
                    {
                        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
                        Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands
                    };
                    Line(string.Format("  info pack top x at density {0}: ", density) + string.Join(AgComma, lands.Select(b => b.ToString() + " " + SpawnDensity.PackAt(density, b).ToString("0.###"))));
                    // Meadows must keep a factor of 1 and Plains must get exactly half of the way
                    // to the density. Swamp must stay below Plains only when density is above 1,
                    // because at or below 1 the lerp places nothing above Plains.
                    F(Mathf.Approximately(SpawnDensity.PackAt(density, Heightmap.Biome.Meadows), 1f)
                        && Mathf.Approximately(SpawnDensity.PackAt(density, Heightmap.Biome.Plains), Mathf.Lerp(1f, density, 0.5f))
                        && (density <= 1f || SpawnDensity.PackAt(density, Heightmap.Biome.Swamp) < SpawnDensity.PackAt(density, Heightmap.Biome.Plains)),
                        "pack grows by land: Meadows x1, Plains the full density share", ref tally);
                }

                GameObject kel = scene.GetPrefab("FrozenKing_0");
                if (kel == null)
                {
                    Line("  t1697 Kel: SKIP, no FrozenKing_0");
                }
                else
                {
                    // The phase-one key must map to the phase-three key, while a single-phase boss
                    // such as Eikthyr keeps its own key.
                    F(BossPhases.FinalKey("defeated_frozenking") == "defeated_frozenking_p3" && BossPhases.FinalKey("defeated_eikthyr") == "defeated_eikthyr",
                        "t1697 victory keys: Kel " + BossPhases.FinalKey("defeated_frozenking") + ", Eikthyr " + BossPhases.FinalKey("defeated_eikthyr") + " (expected defeated_frozenking_p3, defeated_eikthyr)", ref tally);
                    // The test sets this key and then removes it, so it is skipped whenever the
                    // world or the player already holds any of Kel's keys; otherwise the removal
                    // would erase real progress.
                    if (zones.GetGlobalKey("defeated_frozenking") || zones.GetGlobalKey("defeated_frozenking_p3") || p.HaveUniqueKey("defeated_frozenking_p3"))
                    {
                        Line("  t1682 points: SKIP, this world already has Kel's keys");
                    }
                    else
                    {
                        // The phase-one key alone must not count as a slain boss. The key is
                        // removed again before the result is logged, so the world is left as it
                        // was whether the check passes or fails.
                        int slainBefore = Dungeons.BossesSlain;
                        zones.SetGlobalKey("defeated_frozenking");
                        yield return W(ArenaBumpsMax);
                        int slainAfter = Dungeons.BossesSlain;
                        bool kelSlain = Dungeons.BossSlain(p, "defeated_frozenking");
                        zones.RemoveGlobalKey("defeated_frozenking");
                        yield return W(ArenaBumpsMax);
                        F(slainAfter == slainBefore && !kelSlain, string.Format("t1682 phase-one key only: bosses slain {0} -> {1}, Kel slain {2} (expected unchanged, False)", slainBefore, slainAfter, kelSlain), ref tally);
                    }

                    // Phase one is spawned straight ahead of the player at the GbClear distance,
                    // and the later sweep for leftovers is centred on this same spot.
                    Vector3 spot = p.transform.position + p.transform.forward * GbClear;
                    GameObject phaseOne = UnityEngine.Object.Instantiate(kel, spot, Quaternion.identity);
                    yield return W(1f);
                    Character one = phaseOne != null ? phaseOne.GetComponent<Character>() : null;
                    if (one == null)
                    {
                        Line("  t1697: SKIP, phase one did not appear");
                    }
                    else
                    {
                        // Phase one must count as an intermediate phase and not as the real boss,
                        // so it should not be treated as the final fight.
                        F(BossPhases.Intermediate(one) && !CreatureStars.RealBoss(one), string.Format("t1697 phase one: intermediate {0}, real boss {1} (expected True, False)", BossPhases.Intermediate(one), CreatureStars.RealBoss(one)), ref tally);
                        BossStars.Give(one, 2);
                        RarityMods.Mod mods = RarityMods.On(one);
                        // Two stars must raise the level to 3. The rarity mods read here are kept
                        // so that phase three can be compared with them later.
                        F(one.GetLevel() == 3, string.Format("t1697 phase one given 2 stars: level {0}, mods {1}", one.GetLevel(), RarityMods.Names(mods)), ref tally);
                        // Clearing the defeat key on each phase before killing it means these
                        // kills set no global key in the world.
                        one.m_defeatSetGlobalKey = "";
                        // The set of characters taken just before the kill lets FreshPhase1023
                        // pick out the next phase as a character that was not present yet.
                        HashSet<Character> known = new HashSet<Character>(Character.GetAllCharacters());
                        // The hit is large enough to kill the phase at once, which starts the
                        // handover to the next phase.
                        one.Damage(new HitData(1e10f));
                        Character two = null;
                        // The poll stops after 40 tries or as soon as phase two is found; if it
                        // runs out, the failure is logged and the test goes on to cleanup.
                        for (int tries = 0; tries < 40 && two == null; tries++)
                        {
                            yield return W(0.25f);
                            two = FreshPhase1023(known, "FrozenKing_p2");
                        }
                        if (two == null)
                        {
                            F(false, "t1697 phase two did not appear after phase one died", ref tally);
                        }
                        else
                        {
                            ZDO zdo = two.m_nview.GetZDO();
                            // Phase two must carry the 2 stars in its pt.boss.phase-stars ZDO
                            // value while its own level stays at 1, which keeps its health fixed,
                            // and it must still count as intermediate.
                            F(zdo.GetInt("pt.boss.phase-stars", 0) == 2 && two.GetLevel() == 1 && BossPhases.Intermediate(two),
                                string.Format("t1697 phase two: carried stars {0}, level {1}, intermediate {2} (expected 2, 1 - fixed health, True)", zdo.GetInt("pt.boss.phase-stars", 0), two.GetLevel(), BossPhases.Intermediate(two)), ref tally);
                            two.m_defeatSetGlobalKey = "";
                            // The known set is taken again so that phase two itself, which now
                            // exists, is not mistaken for the new phase three.
                            known = new HashSet<Character>(Character.GetAllCharacters());
                            two.Damage(new HitData(1e10f));
                            Character three = null;
                            for (int tries = 0; tries < 40 && three == null; tries++)
                            {
                                yield return W(0.25f);
                                three = FreshPhase1023(known, "FrozenKing_p3");
                            }
                            if (three == null)
                            {
                                F(false, "t1697 phase three did not appear after phase two died", ref tally);
                            }
                            else
                            {
                                RarityMods.Mod lastMods = RarityMods.On(three);
                                // Phase three must get back level 3 and exactly the same rarity
                                // mods as phase one, and it must be the real boss rather than an
                                // intermediate phase.
                                F(three.GetLevel() == 3 && lastMods == mods && !BossPhases.Intermediate(three) && CreatureStars.RealBoss(three),
                                    string.Format("t1697 phase three: level {0}, mods {1}, intermediate {2}, real boss {3} (expected 3, same as phase one, False, True)", three.GetLevel(), RarityMods.Names(lastMods), BossPhases.Intermediate(three), CreatureStars.RealBoss(three)), ref tally);
                                three.m_defeatSetGlobalKey = "";
                                // Ownership is claimed before the networked destroy so that this
                                // client is able to remove the object.
                                three.m_nview.ClaimOwnership();
                                ZNetScene.instance.Destroy(three.gameObject);
                            }
                        }
                    }
                    yield return W(0.5f);
                    // The loop runs over a copy of the list because destroying characters changes
                    // the live list. The radius of 3600 is a squared distance, so every non-player
                    // character within 60 units of the spawn spot that was not present before the
                    // run is removed.
                    foreach (Character c in new List<Character>(Character.GetAllCharacters()))
                    {
                        if (c != null && !c.IsPlayer() && !before.Contains(c.m_nview) && (c.transform.position - spot).sqrMagnitude < 3600f)
                        {
                            c.m_nview?.ClaimOwnership();
                            ZNetScene.instance.Destroy(c.gameObject);
                        }
                    }
                    ClearDropsNear(spot, 30f);
                }

                GameObject eikthyr = scene.GetPrefab("Eikthyr");
                if (eikthyr == null || BossStars.Chance == null)
                {
                    Line("  t1677: SKIP, no Eikthyr or boss star settings");
                }
                else if (!EnemyDifficulty.SystemOn || CreatureStars.ForeignLevels)
                {
                    Line("  t1677: SKIP, ladder off or another level mod");
                }
                else
                {
                    // The four boss star settings are saved here and always restored in the
                    // finally block, even if the summon step throws.
                    bool wasEnabled = BossStars.Enabled.Value;
                    bool wasAfterFirstKill = BossStars.AfterFirstKill.Value;
                    float wasChance = BossStars.Chance.Value;
                    float wasSecondChance = BossStars.SecondChance.Value;
                    GameObject altar = new GameObject("PT_Test_Altar");
                    altar.transform.position = p.transform.position + p.transform.forward * 8f;
                    try
                    {
                        // Forcing a 100% first-star chance and a 0% second-star chance makes
                        // exactly one star the only correct result.
                        BossStars.Enabled.Value = true;
                        BossStars.AfterFirstKill.Value = false;
                        BossStars.Chance.Value = 1f;
                        BossStars.SecondChance.Value = 0f;
                        // The bowl is built on a bare object. Its private spawn point is set
                        // through Traverse, and DelayedSpawnBoss is then called directly, which
                        // skips any offering. An empty effect list stands in for the done effects.
                        OfferingBowl bowl = altar.AddComponent<OfferingBowl>();
                        bowl.m_bossPrefab = eikthyr;
                        bowl.m_spawnBossDoneffects = new EffectList();
                        Traverse.Create(bowl).Field("m_bossSpawnPoint").SetValue(altar.transform.position);
                        Traverse.Create(bowl).Method("DelayedSpawnBoss").GetValue();
                        yield return W(1f);
                        Character boss = null;
                        foreach (Character c in Character.GetAllCharacters())
                        {
                            // Only an Eikthyr within 15 units (225 squared) of the altar counts;
                            // if more than one matches, the last one found is used.
                            if (c != null && Utils.GetPrefabName(c.gameObject) == "Eikthyr" && (c.transform.position - altar.transform.position).sqrMagnitude < 225f)
                            {
                                boss = c;
                            }
                        }
                        F(boss != null && BossStars.Of(boss) == 1,
                            string.Format("t1677 altar summon at 100%/0%: boss {0}, stars {1} (expected 1)", boss != null ? "found" : "missing", boss != null ? BossStars.Of(boss) : -1), ref tally);
                        if (boss != null)
                        {
                            boss.m_defeatSetGlobalKey = "";
                            boss.m_nview.ClaimOwnership();
                            ZNetScene.instance.Destroy(boss.gameObject);
                        }
                    }
                    finally
                    {
                        BossStars.Enabled.Value = wasEnabled;
                        BossStars.AfterFirstKill.Value = wasAfterFirstKill;
                        BossStars.Chance.Value = wasChance;
                        BossStars.SecondChance.Value = wasSecondChance;
                        UnityEngine.Object.Destroy(altar);
                    }
                }

                DungeonDB.RoomData endcap = null;
                // Rooms are matched by the name of their prefab reference, and a null room is
                // given a null name so that it never matches.
                foreach (DungeonDB.RoomData room in DungeonDB.GetRooms())
                {
                    if ((room != null ? SoftRefName.PrefabName(room.m_prefab) : null) == "morkhalla_endcap01")
                    {
                        endcap = room;
                        break;
                    }
                }
                if (endcap == null)
                {
                    Line("  t1679: SKIP, no morkhalla_endcap01 room");
                }
                else
                {
                    Vector3 at = sky;
                    // Only Destructibles inside this 80-unit cube around the sky point are counted
                    // as part of the restored room.
                    Bounds box = new Bounds(at, new Vector3(80f, 80f, 80f));
                    List<(int, Vector3, Quaternion)> rooms = new List<(int, Vector3, Quaternion)> { (endcap.Hash, at, Quaternion.identity) };
                    // The return value is taken as the number of objects the call restored. The
                    // first pass must restore at least one object, and the second pass, run with
                    // the room unchanged, must restore none.
                    int restored = DungeonReawaken.RestoreRooms(rooms, box, null);
                    yield return W(0.5f);
                    List<Destructible> found = new List<Destructible>();
                    foreach (Destructible d in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
                    {
                        if (d != null && box.Contains(d.transform.position))
                        {
                            found.Add(d);
                        }
                    }
                    // The room must contain exactly one BlackIce_Start crystal after the first
                    // restore.
                    int crystals = found.FindAll(d => Utils.GetPrefabName(d.gameObject) == "BlackIce_Start").Count;
                    int again = DungeonReawaken.RestoreRooms(rooms, box, null);
                    F(restored > 0 && crystals == 1 && again == 0, string.Format("t1679 Morkhalla end cap restored: {0} objects, BlackIce_Start {1}, second pass {2} (expected >0, 1, 0)", restored, crystals, again), ref tally);
                    // This checks that only what is missing gets rebuilt: the crystal is
                    // destroyed, and one more restore must bring back exactly that single object,
                    // leaving one crystal again.
                    Destructible crystal = found.Find(d => Utils.GetPrefabName(d.gameObject) == "BlackIce_Start");
                    if (crystal != null)
                    {
                        crystal.GetComponent<ZNetView>()?.ClaimOwnership();
                        ZNetScene.instance.Destroy(crystal.gameObject);
                        yield return W(0.5f);
                        int back = DungeonReawaken.RestoreRooms(rooms, box, null);
                        int count = 0;
                        foreach (Destructible d in UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
                        {
                            if (d != null && box.Contains(d.transform.position) && Utils.GetPrefabName(d.gameObject) == "BlackIce_Start")
                            {
                                count++;
                            }
                        }
                        F(back == 1 && count == 1, string.Format("t1679 broken crystal after a second reawaken: restored {0}, crystals {1} (expected 1, 1)", back, count), ref tally);
                    }
                }
            }
            finally
            {
                int removed = 0;
                // Objects that existed before the run, invalid views and players are all skipped.
                // Anything else is removed if it lies within 250 units of the centre, as measured
                // through RcFlat, or within 150 units of the sky point.
                foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                {
                    if (view == null || before.Contains(view) || !view.IsValid() || view.GetComponent<Player>() != null)
                    {
                        continue;
                    }
                    Vector3 pos = view.transform.position;
                    if (RcFlat(pos - centre).magnitude > 250f && (pos - sky).magnitude > 150f)
                    {
                        continue;
                    }
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                    removed++;
                }
                Line("  cleanup: removed " + removed + " objects this run created");
                // A second pass by prefab through WorldClean1023, the same call used at the start,
                // catches leftovers that the distance sweep missed.
                removed = WorldClean1023(centre);
                if (removed > 0)
                {
                    Line("  cleanup: removed " + removed + " more by prefab");
                }
                // The player is put back at the start position, lifted 0.2 units.
                Move(p, home + Vector3.up * 0.2f);
            }
            // These reporting lines come after the try/finally, so they run only when every step
            // finishes without throwing.
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            // The verdict depends only on the tally. Skipped steps add nothing to it, so a run
            // full of skips still reports OK.
            Line("  world1023: " + (tally.bad == 0 ? "OK" : "FAIL, " + tally.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
