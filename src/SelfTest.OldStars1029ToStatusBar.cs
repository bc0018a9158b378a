/*
 * Runs in-game self-tests as coroutines. Each is an IEnumerator whose MoveNext advances a state
 * field one step per call and hands Unity a wait object through Current. The star test (cez)
 * spawns a Greydwarf and Eikthyr and compares their health and level damage at 0, 2 and 5 stars
 * with the configured multipliers. It then simulates 600 kills per level to check that drops
 * double, checks loot clamping, and summons a boss from a cloned altar whose record another peer
 * owns. The status-bar test (cfa) installs night- and evade-gated rows, pins the time of day and
 * checks which status effects appear and expire. Each test brackets its run with ErrStart and
 * ErrStop, records every check into a tally, and prints OK or the problem count from that tally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree
{
    #region 43 — TREE SELF-TEST
    public static partial class SelfTest
    {
        private sealed partial class cez : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Each call runs the step chosen by afix. It either stores the next state in afix and
            /// the next wait in afiy and returns true, or reaches Finish and returns false. While
            /// ModsPerStar is overridden afix is -3 during a step, and while the drop counter is
            /// overridden it is -4.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                // completed stays false only when a step throws, so the finally block calls
                // Dispose before the exception leaves MoveNext.
                bool completed = false;
                bool result;
                try
                {
                    switch (afix)
                    {
                        case 0:
                            afix = -1;
                            // Paired with ErrStop in Finish, whose result is printed as the run's
                            // error line.
                            SelfTest.ErrStart();
                            afiz.bad = 0;
                            SelfTest.Clear(p);
                            // Keeps the player alive next to the spawned creatures and the
                            // summoned boss for the whole run.
                            p.SetGodMode(true);
                            // afjb is the direction used to place creatures 14 units, the altar 10
                            // units and the boss spawn point 8 units from the player.
                            afjb = SelfTest.RaFwd(p);
                            // afjc decides in CheckStarLevel whether ordinary creatures get the
                            // health and damage checks; bosses get them regardless, since they use
                            // the BossStars multipliers.
                            afjc = CreatureRarity.Working && !CreatureStars.ForeignLevels;
                            SelfTest.Line("  stars1029: rarity working " + afjc + ", star x" + SelfTest.F(RarityRoll.StarHealth.Value, "0.##") + "/x" + SelfTest.F(RarityRoll.StarDamage.Value, "0.##") + ", boss x" + SelfTest.F(BossStars.Health.Value, "0.##") + "/x" + SelfTest.F(BossStars.Damage.Value, "0.##") + ", max stars " + RarityRoll.MaxStars.Value);
                            if (!afjc)
                            {
                                SelfTest.Line("  ! stars1029: creature rarity is off (vanilla preset or a level mod) - star multipliers are vanilla there");
                            }
                            // Looked up by name. If it is not found, afjd stays null and every
                            // damage check compares -1 with the expected factor and fails.
                            afjd = AccessTools.Method(typeof(Attack), "GetLevelDamageFactor", null, null);
                            // The old value is kept in afje and zeroed so raising stars adds no
                            // rarity modifiers; afka restores it once both creatures are done, and
                            // afix stays -3 for that span.
                            afje = RarityRoll.ModsPerStar.Value;
                            RarityRoll.ModsPerStar.Value = 0;
                            afix = -3;
                            // Each entry is a prefab name and whether it is a boss, which selects
                            // BossStars or RarityRoll multipliers in case 1.
                            afjf = new (string, bool)[] { ("Greydwarf", false), ("Eikthyr", true) };
                            afjg = 0;
                            result = SpawnNextCreature();
                            break;
                        case 1:
                            afix = -3;
                            SelfTest.Calm(afjk);
                            // afjl and afjm are the per-star health and damage multipliers;
                            // CheckStarLevel raises them to the power of the star count.
                            afjl = afji ? BossStars.Health.Value : RarityRoll.StarHealth.Value;
                            afjm = afji ? BossStars.Damage.Value : RarityRoll.StarDamage.Value;
                            // Reset so the 0★ reading taken in CheckStarLevel becomes the health
                            // baseline for the later star counts.
                            afjn = -1f;
                            // Star counts to test in order; 0 must come first because it sets the
                            // baseline.
                            afjo = new int[] { 0, 2, 5 };
                            afjp = 0;
                            result = SetNextStarLevel();
                            break;
                        case 2:
                            afix = -3;
                            // Runs after the 0.4 s wait set by SetNextStarLevel; afjp then moves
                            // to the next star count.
                            CheckStarLevel();
                            afjp++;
                            result = SetNextStarLevel();
                            break;
                        case 3:
                            afix = -3;
                            // Cleared after Gone removed the creature, before SpawnNextCreature
                            // moves to the next list entry.
                            afjj = null;
                            afjk = null;
                            afjh = null;
                            afjg++;
                            result = SpawnNextCreature();
                            break;
                        case 4:
                            afix = -1;
                            SelfTest.Calm(afjk);
                            afjr = (afjj != null) ? afjj.GetComponent<CharacterDrop>() : null;
                            // Prefers a row whose amount, not only its chance, scales with level,
                            // that always drops and is not a trophy; if no such row always drops,
                            // any level-scaled non-trophy row is taken.
                            afjs = afjr?.m_drops?.FirstOrDefault(d => d?.m_prefab != null && d.m_levelMultiplier && !d.m_levelMultiplierNotAmount && d.m_chance >= 1f && !CreatureStars.Trophy(d.m_prefab))
                                ?? afjr?.m_drops?.FirstOrDefault(d => d?.m_prefab != null && d.m_levelMultiplier && !d.m_levelMultiplierNotAmount && !CreatureStars.Trophy(d.m_prefab));
                            // No usable row, including when no creature spawned, skips the drop
                            // phase and goes straight to the loot checks.
                            if (afjs == null)
                            {
                                SelfTest.ggj(false, "stars1029 a creature row that grows with stars (Writhan roots or Greydwarf resin)", ref afiz);
                                result = CheckLootAndSummon();
                            }
                            else
                            {
                                // The shared pseudo counter dictionary is copied into afju before
                                // the 1800 simulated kills and written back by afkb; afix stays -4
                                // until then.
                                afjt = CharacterDrop.s_pseudoCounter;
                                afju = afjt.ToList();
                                afjn = -1f;
                                afix = -4;
                                // In the drop phase afjg indexes this array and afjp holds the
                                // star count, the reverse of the star phase.
                                afjo = new int[] { 0, 1, 2 };
                                afjg = 0;
                                result = SetNextDropLevel();
                            }
                            break;
                        case 5:
                            afix = -4;
                            CheckDropLevel();
                            afjg++;
                            result = SetNextDropLevel();
                            break;
                        case 6:
                            afix = -1;
                            // afjy is the altar clone made by CheckLootAndSummon a second earlier;
                            // the bowl may sit on a child object, and the network view is searched
                            // from the bowl upward.
                            this.afjw = this.afjy.GetComponentInChildren<OfferingBowl>(true);
                            this.afjz = ((this.afjw != null) ? this.afjw.GetComponentInParent<ZNetView>() : null);
                            if (this.afjw == null || this.afjz == null || !this.afjz.IsValid())
                            {
                                SelfTest.ggj(false, "stars1029 altar " + this.afjv.name + " has a valid record", ref afiz);
                                result = RemoveAltar();
                            }
                            else
                            {
                                afja = new SelfTest.td();
                                ZDO zdo = this.afjz.GetZDO();
                                // Puts 2 blood runes on the altar's record under the key the altar
                                // reads.
                                zdo.Set(MonolithBoss.Altar.Stand.BloodKey, 2, false);
                                long sessionID = ZDOMan.GetSessionID();
                                // Handing the record to a session id 777 above the local one makes
                                // this peer a non-owner, so the summon has to work without owning
                                // the record.
                                zdo.SetOwner(sessionID + 777L);
                                SelfTest.ggj(!this.afjz.IsOwner() && BossAltarBlood.Count(this.afjw) == 2, "stars1029 altar " + this.afjv.name + ": 2 runes inside, record owned by another peer", ref afiz);
                                // The spawn point is 8 units along afjb from the altar; afja keeps
                                // it together with the boss name set later.
                                afja.spot = this.afjx + this.afjb * 8f;
                                AccessTools.Field(typeof(OfferingBowl), "m_bossSpawnPoint").SetValue(this.afjw, afja.spot);
                                // AfterFirstKill is off only for this call and is put back
                                // afterward, also when the call throws, because the catch turns
                                // that into a failed check.
                                bool afterFirstKill = BossStars.AfterFirstKill.Value;
                                BossStars.AfterFirstKill.Value = false;
                                try
                                {
                                    AccessTools.Method(typeof(OfferingBowl), "DelayedSpawnBoss", null, null).Invoke(this.afjw, null);
                                }
                                catch (Exception ex)
                                {
                                    // An exception thrown inside a method called through
                                    // reflection arrives wrapped, so the inner exception's message
                                    // is reported when there is one.
                                    SelfTest.ggj(false, "stars1029 DelayedSpawnBoss: " + (ex.InnerException ?? ex).Message, ref afiz);
                                }
                                BossStars.AfterFirstKill.Value = afterFirstKill;
                                // Half a second for the boss to appear before CheckSummonedBoss
                                // runs in state 7.
                                afiy = SelfTest.W(0.5f);
                                afix = 7;
                                result = true;
                            }
                            break;
                        case 7:
                            result = CheckSummonedBoss();
                            break;
                        default:
                            // Any other state, including the negative ones, ends the iteration.
                            result = false;
                            break;
                    }
                    completed = true;
                }
                finally
                {
                    if (!completed)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
                return result;
            }

            /// <summary>
            /// Spawns the next creature in afjf that comes up non-null and logs a failure for each
            /// one that does not. Once the list is used up it restores ModsPerStar and spawns a
            /// Writhan, or a Greydwarf if that fails, for the drop phase.
            /// </summary>
            private bool SpawnNextCreature()
            {
                for (; afjg < afjf.Length; afjg++)
                {
                    (string, bool) creature = afjf[afjg];
                    afjh = creature.Item1;
                    afji = creature.Item2;
                    afjj = SelfTest.RaMob(afjh, p.transform.position + afjb * 14f, 0f);
                    // afjk always wraps afjj, even when it is null, for Calm and Gone.
                    afjk = new List<Character>
                    {
                        afjj
                    };
                    if (afjj != null)
                    {
                        // One second to settle before case 1 reads the creature's values.
                        afiy = SelfTest.W(1f);
                        afix = 1;
                        return true;
                    }
                    SelfTest.ggj(false, "stars1029 " + afjh + " spawned", ref afiz);
                }
                afjf = null;
                afka();
                // If both spawns fail, afjj is null and case 4 records the missing drop row
                // instead of throwing.
                afjj = SelfTest.RaMob("Writhan", p.transform.position + afjb * 14f, 100000f) ?? SelfTest.RaMob("Greydwarf", p.transform.position + afjb * 14f, 100000f);
                afjk = new List<Character>
                {
                    afjj
                };
                afiy = SelfTest.W(1f);
                afix = 4;
                return true;
            }

            /// <summary>
            /// Sets afjj to the star count at afjo[afjp] and waits 0.4 s for case 2 to check it;
            /// after the last count it removes the creature and moves to case 3 after 0.3 s.
            /// </summary>
            private bool SetNextStarLevel()
            {
                if (afjp < afjo.Length)
                {
                    afjq = afjo[afjp];
                    ZDO zdo = afjj.m_nview.GetZDO();
                    // Both flags are written to the creature's record before the level change;
                    // CheckStarLevel then expects no modifiers and no ward on it.
                    zdo.Set("pt.crar.stars", true);
                    zdo.Set("pt.crar.manual", true);
                    // Level is one above the star count, so 5★ is SetLevel(6), which
                    // CheckStarLevel confirms with CreatureStars.Of.
                    afjj.SetLevel(afjq + 1);
                    afiy = SelfTest.W(0.4f);
                    afix = 2;
                    return true;
                }
                afjo = null;
                SelfTest.Gone(afjk);
                afiy = SelfTest.W(0.3f);
                afix = 3;
                return true;
            }

            private void CheckStarLevel()
            {
                // The 0★ max health read here becomes afjn, the base for the later ratios.
                float maxHealth = afjj.GetMaxHealth();
                if (afjq == 0)
                {
                    afjn = maxHealth;
                }
                // Multipliers compound per star: with a health multiplier of 1.5, 2★ expects 1.5^2
                // = 2.25 times the 0★ max health and 5★ about 7.59.
                float expectedHealth = Mathf.Pow(afjl, afjq);
                float expectedDamage = Mathf.Pow(afjm, afjq);
                // If no 0★ reading exists, afjn is still -1, the ratio is 0 and the health check
                // fails.
                float healthRatio = (afjn > 0f) ? (maxHealth / afjn) : 0f;
                // An Attack built around this creature lets the game's own level damage factor be
                // read for it.
                float damageFactor = (afjd != null) ? ((float)afjd.Invoke(new Attack
                {
                    m_character = (Humanoid)afjj
                }, null)) : -1f;
                SelfTest.ggj(CreatureStars.Of(afjj) == afjq && RarityMods.On(afjj) == 0 && RuneWard.Of(afjj) == null, string.Format("stars1029 {0} {1}★ level set (stars {2}, modifiers: {3}, ward {4} - expected none)", new object[]
                {
                    afjh,
                    afjq,
                    CreatureStars.Of(afjj),
                    RarityMods.Names(RarityMods.On(afjj)),
                    RuneWard.Of(afjj) != null
                }), ref afiz);
                // For an ordinary creature with rarity off, only the level check above applies,
                // because its multipliers are vanilla.
                if (afjc || afji)
                {
                    // The allowed error grows with the expected ratio through LumClipMax.
                    SelfTest.ggj(Mathf.Abs(healthRatio - expectedHealth) < LumClipMax * expectedHealth, string.Format("stars1029 {0} {1}★ max health x{2} over 0★ (expected x{3} = {4}^{5}; {6} HP)", new object[]
                    {
                        afjh,
                        afjq,
                        SelfTest.F(healthRatio, "0.###"),
                        SelfTest.F(expectedHealth, "0.###"),
                        SelfTest.F(afjl, "0.##"),
                        afjq,
                        SelfTest.F(maxHealth, "0")
                    }), ref afiz);
                    // Damage must match within 1%. The message also shows vanilla's 1 + 0.5 per
                    // star, for example x3.5 at 5★, so a vanilla result is easy to spot.
                    SelfTest.ggj(Mathf.Abs(damageFactor - expectedDamage) < 0.01f * expectedDamage, string.Format("stars1029 {0} {1}★ level damage factor x{2} (expected x{3}, not vanilla x{4})", new object[]
                    {
                        afjh,
                        afjq,
                        SelfTest.F(damageFactor, "0.###"),
                        SelfTest.F(expectedDamage, "0.###"),
                        SelfTest.F(1f + 0.5f * afjq, "0.##")
                    }), ref afiz);
                }
            }

            /// <summary>
            /// Sets the next drop-phase level and resumes on the next frame for case 5. After the
            /// last level it restores the pseudo counter, prints any chance-only row and moves on
            /// to the loot checks.
            /// </summary>
            private bool SetNextDropLevel()
            {
                if (afjg < afjo.Length)
                {
                    afjp = afjo[afjg];
                    afjj.SetLevel(afjp + 1);
                    // A null yield resumes the coroutine on the next frame; drops are generated by
                    // direct calls, not by a kill, so no longer wait is needed.
                    afiy = null;
                    afix = 5;
                    return true;
                }
                afjo = null;
                afkb();
                // This row is printed for information only and is never checked.
                CharacterDrop.Drop chanceOnly = afjr.m_drops.FirstOrDefault(d => d?.m_prefab != null && d.m_levelMultiplierNotAmount);
                if (chanceOnly != null)
                {
                    SelfTest.Line("  stars1029 row with m_levelMultiplierNotAmount: " + chanceOnly.m_prefab.name + " (vanilla doubles only its chance)");
                }
                afjt = null;
                afju = null;
                return CheckLootAndSummon();
            }

            /// <summary>
            /// Calls GenerateDropList 600 times and averages the chosen prefab's amount per call;
            /// the 0★ average becomes afjn, and each level expects it doubled once per star.
            /// </summary>
            private void CheckDropLevel()
            {
                long total = 0L;
                int drops = 0;
                for (int kill = 0; kill < 600; kill++)
                {
                    foreach (KeyValuePair<GameObject, int> drop in afjr.GenerateDropList())
                    {
                        if (drop.Key == afjs.m_prefab)
                        {
                            total += drop.Value;
                            drops++;
                        }
                    }
                }
                // drops counts the result entries for the prefab, while total sums their amounts,
                // and only total enters the average.
                float perKill = total / 600f;
                if (afjp == 0)
                {
                    afjn = perKill;
                }
                // For example, 1.5 per kill at 0★ gives 3 at 1★ and 6 at 2★, and a 2★ average
                // passes between 5.1 and 6.9, 15% either side.
                float expected = afjn * (1 << afjp);
                SelfTest.ggj(afjn > 0f && Mathf.Abs(perKill - expected) < 0.15f * expected, string.Format("stars1029 {0} {1}★ {2} {3} per kill (expected vanilla {4} = 0★ x{5}; drops {6}/{7})", new object[]
                {
                    Utils.GetPrefabName(afjj.gameObject),
                    afjp,
                    afjs.m_prefab.name,
                    SelfTest.F(perKill, "0.##"),
                    SelfTest.F(expected, "0.##"),
                    1 << afjp,
                    drops,
                    600
                }), ref afiz);
            }

            /// <summary>
            /// Removes the drop creature, checks loot at 50 stars against 8 stars and the rarity
            /// rise from 4 to 8 stars, checks LootStars, then clones an altar prefab for the summon
            /// test.
            /// </summary>
            private bool CheckLootAndSummon()
            {
                SelfTest.Gone(afjk);
                this.afjj = null;
                this.afjk = null;
                this.afjr = null;
                this.afjs = null;
                Vector3 vector = this.p.transform.position;
                Heightmap.Biome biome = Heightmap.FindBiome(vector);
                // The three contexts differ only in their key and the star argument, all for a
                // Greydwarf elite kill at the player's position and biome.
                Loot.LootDrops.Context context = Loot.LootDrops.KillContext(this.p, "elite", "stars1029-50", vector, biome, 50, 50, "Greydwarf", 0f, false, false, false);
                Loot.LootDrops.Context context2 = Loot.LootDrops.KillContext(this.p, "elite", "stars1029-8", vector, biome, 50, 8, "Greydwarf", 0f, false, false, false);
                Loot.LootDrops.Context context3 = Loot.LootDrops.KillContext(this.p, "elite", "stars1029-4", vector, biome, 50, 4, "Greydwarf", 0f, false, false, false);
                SelfTest.ggj(Mathf.Approximately(context.Quantity, context2.Quantity) && Mathf.Approximately(context.Rarity, context2.Rarity), "stars1029 PoV loot 50★ quantity x" + SelfTest.F(context.Quantity, "0.###") + " rarity +" + SelfTest.F(context.Rarity, "0.###") + " = 8★ x" + SelfTest.F(context2.Quantity, "0.###") + " +" + SelfTest.F(context2.Rarity, "0.###"), ref afiz);
                SelfTest.ggj(context2.Rarity > context3.Rarity, "stars1029 PoV loot still grows below the cap: 4★ rarity +" + SelfTest.F(context3.Rarity, "0.###") + " < 8★ +" + SelfTest.F(context2.Rarity, "0.###") + " (increased per star)", ref afiz);
                // LootStars clamps 50 to 8 and passes 3 through unchanged.
                SelfTest.ggj(CreatureStars.LootStars(50) == 8 && CreatureStars.LootStars(3) == 3, "stars1029 LootStars(50) = 8, LootStars(3) = 3", ref afiz);
                this.afjv = null;
                this.afjw = null;
                // Only networked prefabs are considered. A summoning altar whose boss is Eikthyr
                // is preferred, and any summoning altar is the fallback.
                foreach (GameObject gameObject in ZNetScene.instance.m_prefabs)
                {
                    OfferingBowl componentInChildren = ((gameObject != null && gameObject.GetComponent<ZNetView>() != null) ? gameObject.GetComponentInChildren<OfferingBowl>(true) : null);
                    if (componentInChildren != null && BossAltarBlood.Summons(componentInChildren) && componentInChildren.m_bossPrefab.name == "Eikthyr")
                    {
                        this.afjv = gameObject;
                        break;
                    }
                }
                if (this.afjv == null)
                {
                    foreach (GameObject gameObject2 in ZNetScene.instance.m_prefabs)
                    {
                        OfferingBowl componentInChildren2 = ((gameObject2 != null && gameObject2.GetComponent<ZNetView>() != null) ? gameObject2.GetComponentInChildren<OfferingBowl>(true) : null);
                        if (componentInChildren2 != null && BossAltarBlood.Summons(componentInChildren2))
                        {
                            this.afjv = gameObject2;
                            break;
                        }
                    }
                }
                if (this.afjv == null)
                {
                    SelfTest.Line("  stars1029 SKIP: no networked boss altar prefab to model the summon (the rune path is not covered here)");
                    // With no altar the run still reaches Finish and prints its result.
                    return Finish();
                }
                afjx = SelfTest.RaGround(p.transform.position + afjb * 10f);
                // afjy holds the clone so RemoveAltar can destroy it; afjv keeps the prefab, used
                // for its name in messages.
                afjy = global::UnityEngine.Object.Instantiate<GameObject>(afjv, afjx, Quaternion.identity);
                // One second before case 6 looks for the bowl on the clone.
                afiy = SelfTest.W(1f);
                afix = 6;
                return true;
            }

            /// <summary>
            /// Finds the boss through afja's filter and ordering and expects one star per rune,
            /// capped by BossStars.Cap: 2 runes give 2★, or 1★ with a cap of 1.
            /// </summary>
            private bool CheckSummonedBoss()
            {
                afix = -1;
                afja.want = this.afjw.m_bossPrefab.name;
                Character boss = Character.GetAllCharacters().Where(afja.qaj).OrderBy(afja.qak).FirstOrDefault();
                int expected = Mathf.Min(2, BossStars.Cap);
                string stars = (boss != null) ? CreatureStars.Of(boss) + "★" : "not spawned";
                SelfTest.ggj(boss != null && CreatureStars.Of(boss) == expected, string.Format("stars1029 {0} from the altar with 2 blood runes: {1} (expected {2}★ even though the record changed hands)", afja.want, stars, expected), ref afiz);
                // After the summon the runes must be gone and this peer must own the record again,
                // the ownership needed to clear them.
                SelfTest.ggj(BossAltarBlood.Count(this.afjw) == 0 && this.afjz.IsOwner(), string.Format("stars1029 runes spent ({0} left, expected 0), the record taken back to clear them ({1})", BossAltarBlood.Count(this.afjw), this.afjz.IsOwner()), ref afiz);
                if (boss != null)
                {
                    // The boss is removed before the altar is destroyed.
                    SelfTest.Gone(new List<Character>
                    {
                        boss
                    });
                }
                afja = null;
                return RemoveAltar();
            }

            private bool RemoveAltar()
            {
                if (this.afjy != null)
                {
                    // Destroyed through ZNetScene rather than by Unity directly.
                    ZNetScene.instance.Destroy(this.afjy);
                }
                this.afjy = null;
                this.afjz = null;
                return Finish();
            }

            /// <summary>
            /// Every path of the star test ends here; returning false stops the iteration after
            /// printing the result and the collected errors.
            /// </summary>
            private bool Finish()
            {
                this.afjv = null;
                this.afjw = null;
                SelfTest.Line((afiz.bad == 0) ? "stars1029: OK" : string.Format("stars1029: {0} problem(s)", afiz.bad));
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                return false;
            }

            private void afka()
            {
                // Back to -1 now that ModsPerStar is no longer overridden.
                afix = -1;
                RarityRoll.ModsPerStar.Value = afje;
            }

            private void afkb()
            {
                afix = -1;
                // Entries are rewritten into the same static dictionary instead of replacing it,
                // so it holds the values copied before the drop phase.
                afjt.Clear();
                foreach (KeyValuePair<int, int> entry in afju)
                {
                    afjt[entry.Key] = entry.Value;
                }
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    // The wait chosen by the last step; null resumes on the next frame.
                    return this.afiy;
                }
            }

            [DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                // Not resettable; running the test again needs a new instance.
                throw new NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.afiy;
                }
            }
        }
        /// <summary>
        /// Checks the status-bar display of gated rows. Night rows must merge into one status on
        /// the player at night and vanish by day; an always-on row must show nothing; an
        /// evade-gated row must appear after an evade, count down and expire. Each wait is in real
        /// time and is followed by a Refresh and a short wait before reading.
        /// </summary>
        private sealed class cfa : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// -1 while a step runs and -2 after Dispose; both fall to the default case and end the
            /// iteration.
            /// </summary>
            private int state;
            private object current;
            /// <summary>
            /// Counts failed ggk checks for the final status-bar line.
            /// </summary>
            private SelfTest.te tally;
            public Player p;
            private EnvMan env;
            /// <summary>
            /// The player's ShowGateStatus setting, put back in the last step.
            /// </summary>
            private bool showGateStatus;
            /// <summary>
            /// Access to the private m_debugTime field used to pin the time of day.
            /// </summary>
            private Traverse debugTime;
            /// <summary>
            /// Key of the night status, reused in the day step to confirm its effect was removed.
            /// </summary>
            private string statusKey;
            private StatusEffect status;

            [DebuggerHidden]
            public cfa(int state)
            {
                this.state = state;
            }

            [DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                // Clears the held references and sets state -2, so later MoveNext calls return
                // false.
                this.env = null;
                this.debugTime = null;
                this.statusKey = null;
                this.status = null;
                this.state = -2;
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                // Declared outside the switch because several steps reuse it.
                List<KeyValuePair<string, string>> collection;
                switch (this.state)
                {
                    case 0:
                        this.state = -1;
                        SelfTest.ErrStart();
                        tally.bad = 0;
                        env = global::EnvMan.instance;
                        // Without an environment manager the test stops before changing any
                        // setting.
                        if (env == null)
                        {
                            SelfTest.Line("  ! no EnvMan");
                            return false;
                        }
                        showGateStatus = Plugin.ShowGateStatus.Value;
                        // Forced on so gated rows produce statuses during the test.
                        Plugin.ShowGateStatus.Value = true;
                        // Two night damage rows of 12% and 8% should merge into one 20% line with
                        // the 10% night movement speed. The crit row has no gate and should
                        // produce no status, and the attack speed row opens only after an evade.
                        SelfTest.Rows(new Mod[]
                        {
                            Mod.When(Stat.DamagePct, 0.12f, Condition.Night, 0f),
                            Mod.When(Stat.DamagePct, 0.08f, Condition.Night, 0f),
                            Mod.When(Stat.MoveSpeedPct, 0.1f, Condition.Night, 0f),
                            new Mod(Stat.CritChance, 0.05f, false),
                            new Mod(Stat.AttackSpeedPct, 0.15f, false)
                            {
                                Gates = new Gate[]
                                {
                                    Gate.On(Trigger.Evade, 0f, Subject.None)
                                }
                            }
                        });
                        // Cleared so no earlier evade opens the evade gate before step 4 marks
                        // one.
                        Events.Clear();
                        debugTime = Traverse.Create(env).Field("m_debugTime");
                        // With debug time of day on, m_debugTime fixes the day fraction: 0 is
                        // midnight here and 0.5 midday in step 2.
                        env.m_debugTimeOfDay = true;
                        debugTime.SetValue(0f);
                        // Real-time waits are not stretched by game time scale; 1.5 s lets the
                        // pinned time take effect before Refresh.
                        this.current = new WaitForSecondsRealtime(1.5f);
                        this.state = 1;
                        return true;
                    case 1:
                        this.state = -1;
                        // Statuses are read 0.3 s after the refresh.
                        GateStatus.Refresh();
                        this.current = new WaitForSecondsRealtime(0.3f);
                        this.state = 2;
                        return true;
                    case 2:
                        {
                            this.state = -1;
                            collection = GateStatus.ShownNow();
                            SelfTest.Line("  night " + EnvMan.IsNight() + ", shown: " + string.Join(" | ", from kvp in collection
                                                                                                        select kvp.Key + " = " + kvp.Value.Replace("\n", "; ")));
                            SelfTest.ggk("one status at night", collection.Count == 1, collection.Count + " (expected 1)", ref tally);
                            KeyValuePair<string, string> keyValuePair = collection.FirstOrDefault<KeyValuePair<string, string>>();
                            string text = keyValuePair.Value ?? "";
                            // 12% plus 8% must appear as 20%, and neither part may appear alone.
                            SelfTest.ggk("night status sums both damage rows", text.Contains("20%") && !text.Contains("12%") && !text.Contains("8%"), text.Replace("\n", "; "), ref tally);
                            SelfTest.ggk("night status lists movement speed", text.Contains("10%") && text.ToLowerInvariant().Contains("movement speed"), text.Replace("\n", "; "), ref tally);
                            SelfTest.ggk("always-on crit row is not a status", !collection.Any((KeyValuePair<string, string> s) => s.Value.ToLowerInvariant().Contains("crit")), "no crit line", ref tally);
                            SelfTest.ggk("row text does not repeat the condition", !text.ToLowerInvariant().Contains("at night"), text.Replace("\n", "; "), ref tally);
                            // The status effect is looked up by the stable hash of "PassiveTree_"
                            // plus the key derived from the shown row.
                            statusKey = ((keyValuePair.Key != null) ? GateStatus.StatusKeyOf(keyValuePair.Key) : null);
                            status = ((statusKey != null) ? p.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("PassiveTree_" + statusKey)) : null);
                            // The tooltip must match the shown text exactly, and the effect needs
                            // an icon.
                            SelfTest.ggk("status on the player with icon and tooltip", status != null && status.m_icon != null && status.m_tooltip == text, (status == null) ? "missing" : ("icon " + (status.m_icon != null) + ", tooltip matches " + (status.m_tooltip == text) + ", name '" + status.m_name + "'"), ref tally);
                            TimedStatus.SE_TreeTimed timed = status as TimedStatus.SE_TreeTimed;
                            // Only a SE_TreeTimed can report Situational; any other effect type
                            // fails this check.
                            bool situational = timed != null && timed.Situational;
                            SelfTest.ggk("shown in the effects strip by default", situational, "situational " + situational, ref tally);
                            // Midday should close the night gate before the next refresh.
                            debugTime.SetValue(0.5f);
                            this.current = new WaitForSecondsRealtime(1.5f);
                            this.state = 3;
                            return true;
                        }
                    case 3:
                        this.state = -1;
                        GateStatus.Refresh();
                        this.current = new WaitForSecondsRealtime(0.3f);
                        this.state = 4;
                        return true;
                    case 4:
                        this.state = -1;
                        collection = GateStatus.ShownNow();
                        // By day nothing may be shown and the night effect must be gone from the
                        // player as well.
                        SelfTest.ggk("no status at day", collection.Count == 0 && (status == null || p.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("PassiveTree_" + statusKey)) == null), "night " + EnvMan.IsNight() + ", shown " + collection.Count, ref tally);
                        // Marks an evade and refreshes at once, so the evade status can be read
                        // after 0.3 s.
                        Events.Mark(Trigger.Evade);
                        GateStatus.Refresh();
                        this.current = new WaitForSecondsRealtime(0.3f);
                        this.state = 5;
                        return true;
                    case 5:
                        {
                            this.state = -1;
                            collection = GateStatus.ShownNow();
                            KeyValuePair<string, string> evaded = collection.FirstOrDefault((KeyValuePair<string, string> s) => s.Value.ToLowerInvariant().Contains("attack speed"));
                            SelfTest.ggk("recently evaded status appears", collection.Count == 1 && evaded.Key != null, string.Join(" | ", from kvp in collection
                                                                                                                                 select kvp.Key + " = " + kvp.Value), ref tally);
                            StatusEffect evadedStatus = (evaded.Key != null) ? p.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("PassiveTree_" + GateStatus.StatusKeyOf(evaded.Key))) : null;
                            // The effect must have a positive duration and at most 3.1 s left when
                            // read.
                            SelfTest.ggk("recently evaded status counts down", evadedStatus != null && evadedStatus.m_ttl > 0f && evadedStatus.GetRemaningTime() <= 3.1f, (evadedStatus == null) ? "missing" : ("left " + evadedStatus.GetRemaningTime().ToString("0.0") + " s of " + evadedStatus.m_ttl.ToString("0.0")), ref tally);
                            // 3.5 s is longer than the 3.1 s allowed above, so the evade status
                            // should have expired by the next read.
                            this.current = new WaitForSecondsRealtime(3.5f);
                            this.state = 6;
                            return true;
                        }
                    case 6:
                        this.state = -1;
                        GateStatus.Refresh();
                        this.current = new WaitForSecondsRealtime(0.3f);
                        this.state = 7;
                        return true;
                    case 7:
                        this.state = -1;
                        collection = GateStatus.ShownNow();
                        SelfTest.ggk("recently evaded status expires", collection.Count == 0, collection.Count + " shown", ref tally);
                        // Restores time of day, the display setting and the rows before printing
                        // the tally.
                        env.m_debugTimeOfDay = false;
                        Plugin.ShowGateStatus.Value = showGateStatus;
                        SelfTest.Rows(Array.Empty<Mod>());
                        SelfTest.Line((tally.bad == 0) ? "  status bar: OK" : string.Format("  status bar: {0} problem(s)", tally.bad));
                        SelfTest.Line("  errors: " + SelfTest.ErrStop());
                        return false;
                    default:
                        return false;
                }
            }

            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            [DebuggerHidden]
            void System.Collections.IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object System.Collections.IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return this.current;
                }
            }
        }
        private sealed partial class cfb : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// afkk is the state and afkl the current wait, as in the other coroutines.
            /// </summary>
            private int afkk;
            private object afkl;
            public Player p;
            private SelfTest.tf afkm;
            private Harmony afkn;
            private Container afko;
            private GameObject afkp;
            private Container afkq;
            private int afkr;

            /// <summary>
            /// The caller passes the starting state.
            /// </summary>
            [DebuggerHidden]
            public cfb(int state)
            {
                this.afkk = state;
            }

            [DebuggerHidden]
            void System.IDisposable.Dispose()
            {
                int state = this.afkk;
                // afks runs only for state -3 or states 2 through 23; the -2 set below makes a
                // second Dispose skip it.
                if (state == -3 || (state >= 2 && state <= 23))
                {
                    this.afks();
                }
                this.afkm = null;
                this.afkn = null;
                this.afko = null;
                this.afkp = null;
                this.afkq = null;
                this.afkk = -2;
            }
        }
    }
    #endregion
}
