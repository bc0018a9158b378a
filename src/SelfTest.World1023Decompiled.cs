/*
 * Two enumerator classes nested in SelfTest. The cni class runs an in-game check sequence one step
 * per MoveNext: difficulty ladder factors, boss health factors, spawn pack sizes, the FrozenKing
 * phase chain, an Eikthyr altar summon with boss star settings forced, and restoring a Morkhalla
 * end-cap room. Each step that must wait stores the value of W(...) in aizj, writes the case
 * number to resume at into aizi, and returns true. A step that skips instead calls the next test
 * method directly. Finish runs cleanup and returns false, which ends the enumeration. The cnj
 * class shown here holds fields, a constructor and a Dispose that resets them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
	private sealed partial class cni : IEnumerator<object>, IDisposable, IEnumerator
	{
		/// <summary>
		/// Returns aizj, which each suspending step sets just before returning true.
		/// </summary>
		object IEnumerator<object>.Current
		{
			[DebuggerHidden]
			get
			{
				return aizj;
			}
		}

		object IEnumerator.Current
		{
			[DebuggerHidden]
			get
			{
				return aizj;
			}
		}

		[DebuggerHidden]
		void IEnumerator.Reset()
		{
			// Rewinding is not supported, so running the checks again needs a new instance.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Dispatches on aizi. The negative values written at the start of each case mark a step in
		/// progress, and every suspending path writes the next case number before it returns true.
		/// </summary>
		bool IEnumerator.MoveNext()
		{
			try
			{
				switch (aizi)
				{
				case 0:
				{
					aizi = -1;
					// Paired with ErrStop in Finish, which prints its result on the final errors
					// line.
					ErrStart();
					aizk.bad = 0;
					aizl = ZNetScene.instance;
					aizm = ZoneSystem.instance;
					aizn = p.transform.position;
					// A nonzero arena position wins. Without one, or when it equals Vector3.zero,
					// the checks centre on the player's starting position, which is also where
					// ajae moves the player back to.
					aizo = ((arena.HasValue && arena.Value != Vector3.zero) ? arena.Value : aizn);
					Line("  worldclean: removed " + WorldClean1023(aizo) + " leftovers of earlier world1023 runs");
					// Every ZNetView that exists before the checks spawn anything is recorded
					// here, so that ajae can leave these objects alone and remove only what this
					// run created.
					aizp = new HashSet<ZNetView>(Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None));
					// Point 70 along x and 1500 above the centre. TestEndCap builds the end-cap
					// room here, and ajae also clears objects within 150 of it.
					aizq = aizo + new Vector3(70f, 1500f, 0f);
					aizi = -3;
					// Indices 2, 3 and 4 select the swamp, mountain and plains entries of the
					// default Health and Damage arrays, which are checked against fixed factory
					// values.
					EnemyDifficulty.Profile defaults = EnemyDifficulty.Defaults();
					int swamp = 2;
					int mountain = 3;
					int plains = 4;
					gle(glf(defaults.Health[plains], 3.28f) && glf(defaults.Health[swamp], 1.35f) && glf(defaults.Damage[swamp], 0.99f) && glf(defaults.Health[mountain], 2.052f) && glf(defaults.Damage[mountain], 1.35f), $"t1698 factory ladder: plains hp {defaults.Health[plains]}, swamp hp/dmg {defaults.Health[swamp]}/{defaults.Damage[swamp]}, mountain hp/dmg {defaults.Health[mountain]}/{defaults.Damage[mountain]} (expected 3.28, 1.35/0.99, 2.052/1.35)", ref aizk);
					// Each tuple pairs a stage and a health-or-damage flag with its factory
					// factor. If SystemOn is false, the first pass prints one SKIP line and
					// breaks, so the remaining stages are never compared.
					foreach (var (stage, health, factory) in new (EnemyDifficulty.Stage, bool, float)[5]
					{
						(EnemyDifficulty.Stage.Plains, true, 3.28f),
						(EnemyDifficulty.Stage.Swamp, true, 1.35f),
						(EnemyDifficulty.Stage.Swamp, false, 0.99f),
						(EnemyDifficulty.Stage.Mountain, true, 2.052f),
						(EnemyDifficulty.Stage.Mountain, false, 1.35f)
					})
					{
						float live = EnemyDifficulty.StageFactor(stage, health);
						if (!EnemyDifficulty.SystemOn)
						{
							Line($"  t1698 live {stage} {(health ? "hp" : "dmg")}: SKIP, ladder off (vanilla preset)");
							break;
						}
						// The live factor is compared with Soften applied to the factory value,
						// within 0.01, rather than with the raw factory number.
						float expected = EnemyDifficulty.Soften(factory, health);
						gle(Mathf.Abs(live - expected) < 0.01f, $"t1698 live {stage} {(health ? "health" : "damage")}: {live:0.###} (expected {expected:0.###} = {factory} at this preset's scale; a host's hand-edited value shows here)", ref aizk);
					}
					// Bonemass and GoblinKing are checked against ArenaFlat, and Eikthyr against
					// 1.
					gle(glf(EnemyDifficulty.BossHealthFactor("Bonemass"), ArenaFlat) && glf(EnemyDifficulty.BossHealthFactor("GoblinKing"), ArenaFlat) && glf(EnemyDifficulty.BossHealthFactor("Eikthyr"), 1f), $"t1698 boss health: Bonemass ×{EnemyDifficulty.BossHealthFactor("Bonemass")}, Yagluth ×{EnemyDifficulty.BossHealthFactor("GoblinKing")}, Eikthyr ×{EnemyDifficulty.BossHealthFactor("Eikthyr")} (expected 1.2, 1.2, 1)", ref aizk);
					GameObject seeker = aizl.GetPrefab("Seeker");
					GameObject greyling = aizl.GetPrefab("Greyling");
					if (seeker == null || greyling == null)
					{
						Line("  t1698 packs: SKIP, no Seeker/Greyling");
					}
					else
					{
						// Both entries start at group size 2..4. The checks below read these same
						// objects after SpawnDensity.Apply has run on them.
						SpawnSystem.SpawnData mistlands = new SpawnSystem.SpawnData
						{
							m_prefab = seeker,
							m_biome = Heightmap.Biome.Mistlands,
							m_groupSizeMin = 2,
							m_groupSizeMax = 4,
							m_maxSpawned = 3,
							m_spawnInterval = 100f
						};
						SpawnSystem.SpawnData meadows = new SpawnSystem.SpawnData
						{
							m_prefab = greyling,
							m_biome = Heightmap.Biome.Meadows,
							m_groupSizeMin = 2,
							m_groupSizeMax = 4,
							m_maxSpawned = 3,
							m_spawnInterval = 100f
						};
						SpawnDensity.Apply(mistlands);
						SpawnDensity.Apply(meadows);
						// Density is clamped to 0.25..3 and counts as 1 when unset. At exactly 1
						// the pack maximum stays 4. Otherwise it is 4 times the halfway point
						// between 1 and density, rounded, with a floor of 2. Example: density 2
						// gives round(4 × 1.5) = 6, so Mistlands is expected at 3..8 (6 × 1.3 =
						// 7.8, rounded to 8) and Meadows at 2..6.
						float density = ((SpawnDensity.Density != null) ? Mathf.Clamp(SpawnDensity.Density.Value, 0.25f, 3f) : 1f);
						int packMax = ((density == 1f) ? 4 : Mathf.Max(2, Mathf.RoundToInt(4f * Mathf.Lerp(1f, density, 0.5f))));
						if (!EnemyDifficulty.SystemOn)
						{
							gle(mistlands.m_groupSizeMin == 2, $"t1698 Mistlands pack on the vanilla preset: {mistlands.m_groupSizeMin}..{mistlands.m_groupSizeMax} (expected unchanged)", ref aizk);
						}
						else
						{
							gle(mistlands.m_groupSizeMin == 3 && mistlands.m_groupSizeMax == Mathf.RoundToInt(packMax * 1.3f) && meadows.m_groupSizeMin == 2 && meadows.m_groupSizeMax == packMax, $"t1698 packs 2..4 at density {density}: Mistlands {mistlands.m_groupSizeMin}..{mistlands.m_groupSizeMax}, Meadows {meadows.m_groupSizeMin}..{meadows.m_groupSizeMax} (expected 3..{Mathf.RoundToInt(packMax * 1.3f)}, 2..{packMax})", ref aizk);
						}
					}
					// aizr holds the FrozenKing_0 prefab for now. TestAltarSummon later reuses the
					// field for the altar object.
					aizr = aizl.GetPrefab("FrozenKing_0");
					if (aizr == null)
					{
						Line("  t1697 Kel: SKIP, no FrozenKing_0");
						return TestAltarSummon();
					}
					// Kel's victory key maps to its _p3 form, while Eikthyr's key passes through
					// unchanged.
					gle(BossPhases.FinalKey("defeated_frozenking") == "defeated_frozenking_p3" && BossPhases.FinalKey("defeated_eikthyr") == "defeated_eikthyr", "t1697 victory keys: Kel " + BossPhases.FinalKey("defeated_frozenking") + ", Eikthyr " + BossPhases.FinalKey("defeated_eikthyr") + " (expected defeated_frozenking_p3, defeated_eikthyr)", ref aizk);
					// A world that already holds Kel's keys would corrupt the before-and-after
					// count, so the points check is skipped and phase one spawns directly.
					if (aizm.GetGlobalKey("defeated_frozenking") || aizm.GetGlobalKey("defeated_frozenking_p3") || p.HaveUniqueKey("defeated_frozenking_p3"))
					{
						Line("  t1682 points: SKIP, this world already has Kel's keys");
						return SpawnPhaseOne();
					}
					// Records the slain count, then sets only the phase-one key and waits 0.3
					// before case 1 reads the count again.
					aizu = Dungeons.BossesSlain;
					aizm.SetGlobalKey("defeated_frozenking");
					aizj = W(0.3f);
					aizi = 1;
					return true;
				}
				case 1:
					aizi = -3;
					aizv = Dungeons.BossesSlain;
					// aizw holds the Kel-slain flag here. TestAltarSummon later reuses it for the
					// saved BossStars.Enabled value.
					aizw = Dungeons.BossSlain(p, "defeated_frozenking");
					aizm.RemoveGlobalKey("defeated_frozenking");
					aizj = W(0.3f);
					aizi = 2;
					return true;
				case 2:
					aizi = -3;
					// Setting only the phase-one key must leave the slain count unchanged and must
					// not report Kel as slain.
					gle(aizv == aizu && !aizw, $"t1682 phase-one key only: bosses slain {aizu} -> {aizv}, Kel slain {aizw} (expected unchanged, False)", ref aizk);
					return SpawnPhaseOne();
				case 3:
				{
					aizi = -3;
					// The spawned instance may already be gone, in which case the Kel checks are
					// skipped.
					Character phaseOne = ((aizt != null) ? aizt.GetComponent<Character>() : null);
					if (phaseOne == null)
					{
						Line("  t1697: SKIP, phase one did not appear");
						return PauseBeforeClearing();
					}
					gle(BossPhases.Intermediate(phaseOne) && !CreatureStars.RealBoss(phaseOne), $"t1697 phase one: intermediate {BossPhases.Intermediate(phaseOne)}, real boss {CreatureStars.RealBoss(phaseOne)} (expected True, False)", ref aizk);
					// Giving 2 stars is expected to bring the creature to level 3. The mods
					// recorded in aizx are compared with phase three later.
					BossStars.Give(phaseOne, 2);
					aizx = RarityMods.On(phaseOne);
					gle(phaseOne.GetLevel() == 3, $"t1697 phase one given 2 stars: level {phaseOne.GetLevel()}, mods {RarityMods.Names(aizx)}", ref aizk);
					// Clearing the defeat key keeps the forced kill from setting a global key in
					// the world.
					phaseOne.m_defeatSetGlobalKey = "";
					// Characters alive before the kill are recorded so that FreshPhase1023 can
					// pick out the newly spawned phase.
					aizy = new HashSet<Character>(Character.GetAllCharacters());
					phaseOne.Damage(new HitData(1E+10f));
					// aizv becomes a poll counter for the phase-two wait.
					aizv = 0;
					return AwaitPhaseTwo(null);
				}
				case 4:
				{
					aizi = -3;
					Character phaseTwo = FreshPhase1023(aizy, "FrozenKing_p2");
					// Each poll counts once. After 40 polls 0.25 apart, the wait gives up and logs
					// a failure.
					aizv++;
					return AwaitPhaseTwo(phaseTwo);
				}
				case 5:
				{
					aizi = -3;
					Character phaseThree = FreshPhase1023(aizy, "FrozenKing_p3");
					aizv++;
					return AwaitPhaseThree(phaseThree);
				}
				case 6:
					aizi = -3;
					// A copy of the character list is iterated because destroying entries would
					// otherwise change the collection during the loop. 3600 is 60 squared, so
					// non-player characters within 60 of the spawn point are removed, along with
					// drops within 30.
					foreach (Character character in new List<Character>(Character.GetAllCharacters()))
					{
						if (character != null && !character.IsPlayer())
						{
							Vector3 offset = character.transform.position - aizs;
							if (offset.sqrMagnitude < 3600f)
							{
								character.m_nview?.ClaimOwnership();
								ZNetScene.instance.Destroy(character.gameObject);
							}
						}
					}
					ClearDropsNear(aizs, 30f);
					aizt = null;
					return TestAltarSummon();
				case 7:
				{
					// -4 marks the altar step, during which the BossStars settings are overridden.
					aizi = -4;
					Character boss = null;
					foreach (Character character in Character.GetAllCharacters())
					{
						if (character != null && Utils.GetPrefabName(character.gameObject) == "Eikthyr")
						{
							Vector3 offset = character.transform.position - aizr.transform.position;
							// 225 is 15 squared, so only an Eikthyr within 15 of the altar counts.
							if (offset.sqrMagnitude < 225f)
							{
								boss = character;
							}
						}
					}
					// With Chance forced to 1 and SecondChance to 0, the summoned boss must carry
					// exactly one star.
					gle(boss != null && BossStars.Of(boss) == 1, $"t1677 altar summon at 100%/0%: boss {((boss != null) ? "found" : "missing")}, stars {((boss != null) ? BossStars.Of(boss) : (-1))} (expected 1)", ref aizk);
					if (boss != null)
					{
						boss.m_defeatSetGlobalKey = "";
						boss.m_nview.ClaimOwnership();
						ZNetScene.instance.Destroy(boss.gameObject);
					}
					// Restores the four saved BossStars settings and destroys the altar before the
					// end-cap test starts.
					ajaf();
					aizr = null;
					return TestEndCap();
				}
				case 8:
				{
					aizi = -3;
					List<Destructible> list = new List<Destructible>();
					Destructible[] array = Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None);
					foreach (Destructible destructible in array)
					{
						// Only Destructibles inside the 80-unit bounds around the test room are
						// considered.
						if (destructible != null && ajac.Contains(destructible.transform.position))
						{
							list.Add(destructible);
						}
					}
					int crystals = list.FindAll((Destructible d) => Utils.GetPrefabName(d.gameObject) == "BlackIce_Start").Count;
					// A second restore over an intact room is expected to add nothing. aizv still
					// holds the first pass's count, which must be above zero.
					int secondPass = DungeonReawaken.RestoreRooms(ajad, ajac, null);
					gle(aizv > 0 && crystals == 1 && secondPass == 0, $"t1679 Morkhalla end cap restored: {aizv} objects, BlackIce_Start {crystals}, second pass {secondPass} (expected >0, 1, 0)", ref aizk);
					Destructible crystal = list.Find((Destructible d) => Utils.GetPrefabName(d.gameObject) == "BlackIce_Start");
					// Without a crystal there is nothing to break, so the test finishes.
					if (crystal == null)
					{
						ajad = null;
						return Finish();
					}
					// The crystal is destroyed so that case 9 can check that another reawaken
					// brings back exactly one.
					crystal.GetComponent<ZNetView>()?.ClaimOwnership();
					ZNetScene.instance.Destroy(crystal.gameObject);
					aizj = W(0.5f);
					aizi = 9;
					return true;
				}
				case 9:
				{
					aizi = -3;
					int restored = DungeonReawaken.RestoreRooms(ajad, ajac, null);
					int crystals = 0;
					Destructible[] array = Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None);
					foreach (Destructible destructible in array)
					{
						if (destructible != null && ajac.Contains(destructible.transform.position) && Utils.GetPrefabName(destructible.gameObject) == "BlackIce_Start")
						{
							crystals++;
						}
					}
					gle(restored == 1 && crystals == 1, $"t1679 broken crystal after a second reawaken: restored {restored}, crystals {crystals} (expected 1, 1)", ref aizk);
					ajad = null;
					return Finish();
				}
				default:
					return false;
				}
			}
			catch
			{
				((IDisposable)this).Dispose();
				throw;
			}
		}

		private bool SpawnPhaseOne()
		{
			// Phase one spawns 12 units in front of the player. aizs keeps that point for the
			// later clearing radius.
			aizs = p.transform.position + p.transform.forward * 12f;
			aizt = Object.Instantiate(aizr, aizs, Quaternion.identity);
			aizj = W(1f);
			aizi = 3;
			return true;
		}

		/// <summary>
		/// Called with null to start polling. Case 4 then calls it again with whatever
		/// FreshPhase1023 found.
		/// </summary>
		private bool AwaitPhaseTwo(Character phaseTwo)
		{
			if (aizv < 40 && phaseTwo == null)
			{
				aizj = W(0.25f);
				aizi = 4;
				return true;
			}
			if (phaseTwo == null)
			{
				gle(false, "t1697 phase two did not appear after phase one died", ref aizk);
				aizy = null;
				return PauseBeforeClearing();
			}
			ZDO zDO = phaseTwo.m_nview.GetZDO();
			// Phase two is expected to carry the 2 stars in its ZDO under pt.boss.phase-stars
			// while staying at level 1.
			gle(zDO.GetInt("pt.boss.phase-stars", 0) == 2 && phaseTwo.GetLevel() == 1 && BossPhases.Intermediate(phaseTwo), $"t1697 phase two: carried stars {zDO.GetInt("pt.boss.phase-stars", 0)}, level {phaseTwo.GetLevel()}, intermediate {BossPhases.Intermediate(phaseTwo)} (expected 2, 1 - fixed health, True)", ref aizk);
			phaseTwo.m_defeatSetGlobalKey = "";
			aizy = new HashSet<Character>(Character.GetAllCharacters());
			// Killed the same way as phase one, after a fresh character snapshot, so that phase
			// three can be found next.
			phaseTwo.Damage(new HitData(1E+10f));
			aizv = 0;
			return AwaitPhaseThree(null);
		}

		private bool AwaitPhaseThree(Character phaseThree)
		{
			if (aizv < 40 && phaseThree == null)
			{
				aizj = W(0.25f);
				aizi = 5;
				return true;
			}
			if (phaseThree == null)
			{
				gle(false, "t1697 phase three did not appear after phase two died", ref aizk);
			}
			else
			{
				RarityMods.Mod mods = RarityMods.On(phaseThree);
				// Phase three must come back at level 3 with the same mods as phase one and count
				// as a real boss.
				gle(phaseThree.GetLevel() == 3 && mods == aizx && !BossPhases.Intermediate(phaseThree) && CreatureStars.RealBoss(phaseThree), $"t1697 phase three: level {phaseThree.GetLevel()}, mods {RarityMods.Names(mods)}, intermediate {BossPhases.Intermediate(phaseThree)}, real boss {CreatureStars.RealBoss(phaseThree)} (expected 3, same as phase one, False, True)", ref aizk);
				phaseThree.m_defeatSetGlobalKey = "";
				phaseThree.m_nview.ClaimOwnership();
				ZNetScene.instance.Destroy(phaseThree.gameObject);
			}
			aizy = null;
			return PauseBeforeClearing();
		}

		private bool PauseBeforeClearing()
		{
			aizj = W(0.5f);
			aizi = 6;
			return true;
		}

		/// <summary>
		/// The four BossStars settings are saved before they are overwritten, and ajaf puts them
		/// back. aizr is cleared first so that a skip leaves no stale prefab behind.
		/// </summary>
		private bool TestAltarSummon()
		{
			aizr = null;
			GameObject eikthyr = aizl.GetPrefab("Eikthyr");
			if (eikthyr == null || BossStars.Chance == null)
			{
				Line("  t1677: SKIP, no Eikthyr or boss star settings");
				return TestEndCap();
			}
			if (!EnemyDifficulty.SystemOn || CreatureStars.ForeignLevels)
			{
				Line("  t1677: SKIP, ladder off or another level mod");
				return TestEndCap();
			}
			aizw = BossStars.Enabled.Value;
			aizz = BossStars.AfterFirstKill.Value;
			ajaa = BossStars.Chance.Value;
			ajab = BossStars.SecondChance.Value;
			aizr = new GameObject("PT_Test_Altar");
			aizr.transform.position = p.transform.position + p.transform.forward * 8f;
			aizi = -4;
			BossStars.Enabled.Value = true;
			BossStars.AfterFirstKill.Value = false;
			BossStars.Chance.Value = 1f;
			BossStars.SecondChance.Value = 0f;
			OfferingBowl bowl = aizr.AddComponent<OfferingBowl>();
			bowl.m_bossPrefab = eikthyr;
			bowl.m_spawnBossDoneffects = new EffectList();
			// Traverse sets the bowl's spawn point and calls DelayedSpawnBoss directly, so the
			// summon runs without any offering.
			Traverse.Create(bowl).Field("m_bossSpawnPoint").SetValue(aizr.transform.position);
			Traverse.Create(bowl).Method("DelayedSpawnBoss").GetValue();
			aizj = W(1f);
			aizi = 7;
			return true;
		}

		private bool TestEndCap()
		{
			DungeonDB.RoomData endCap = null;
			foreach (DungeonDB.RoomData room in DungeonDB.GetRooms())
			{
				// Rooms are matched by prefab name, and the first match is used.
				if (((room != null) ? room.m_prefab.Name : null) == "morkhalla_endcap01")
				{
					endCap = room;
					break;
				}
			}
			if (endCap == null)
			{
				Line("  t1679: SKIP, no morkhalla_endcap01 room");
				return Finish();
			}
			Vector3 center = aizq;
			// The room sits at aizq inside an 80-unit cube. The same bounds limit every
			// Destructible count and each restore call.
			ajac = new Bounds(center, new Vector3(80f, 80f, 80f));
			ajad = new List<(int, Vector3, Quaternion)>
			{
				(endCap.Hash, center, Quaternion.identity)
			};
			aizv = DungeonReawaken.RestoreRooms(ajad, ajac, null);
			aizj = W(0.5f);
			aizi = 8;
			return true;
		}

		/// <summary>
		/// Cleans up, prints the summary with aizk.bad as the problem count, and returns false to
		/// end the enumeration.
		/// </summary>
		private bool Finish()
		{
			ajae();
			Clear(p);
			Rows();
			Line("  world1023: " + ((aizk.bad == 0) ? "OK" : $"FAIL, {aizk.bad} problem(s)"));
			Line("  errors: " + ErrStop());
			return false;
		}

		private void ajae()
		{
			// Objects recorded in aizp, invalid views and players are kept. Anything else within
			// 250 of the centre, measured through RcFlat of the offset, or within 150 of aizq, is
			// claimed and destroyed.
			aizi = -1;
			int removed = 0;
			ZNetView[] views = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
			foreach (ZNetView view in views)
			{
				if (view == null || aizp.Contains(view) || !view.IsValid() || view.GetComponent<Player>() != null)
				{
					continue;
				}
				Vector3 position = view.transform.position;
				if (RcFlat(position - aizo).magnitude > 250f && (position - aizq).magnitude > 150f)
				{
					continue;
				}
				view.ClaimOwnership();
				ZNetScene.instance.Destroy(view.gameObject);
				removed++;
			}
			Line("  cleanup: removed " + removed + " objects this run created");
			// WorldClean1023 then removes matching leftovers by prefab, and the player is moved
			// back 0.2 above their starting position.
			removed = WorldClean1023(aizo);
			if (removed > 0)
			{
				Line("  cleanup: removed " + removed + " more by prefab");
			}
			Move(p, aizn + Vector3.up * 0.2f);
		}

		private void ajaf()
		{
			aizi = -3;
			// Writes back the values saved in TestAltarSummon, then destroys the altar object held
			// in aizr.
			BossStars.Enabled.Value = aizw;
			BossStars.AfterFirstKill.Value = aizz;
			BossStars.Chance.Value = ajaa;
			BossStars.SecondChance.Value = ajab;
			Object.Destroy(aizr);
		}
	}

	private sealed partial class cnj : IEnumerator<object>, IDisposable, IEnumerator
	{
		private int ajag;

		private object ajah;

		public Player p;

		private abz ajai;

		private aca ajaj;

		private acb ajak;

		private Vector3 ajal;

		private Inventory ajam;

		private GameObject ajan;

		private Container ajao;

		private GameObject ajap;

		private GameObject ajaq;

		private ItemDrop.ItemData ajar;

		private System.Numerics.BigInteger ajas;

		private bool ajat;

		private string[] ajau;

		private int ajav;

		private string ajaw;

		private GameObject ajax;

		private ZDO ajay;

		private ZDO ajaz;

		private Vector3 ajba;

		private ZDO ajbb;

		[DebuggerHidden]
		public cnj(int state)
		{
			// The state passed in becomes ajag, the value that Dispose switches on.
			ajag = state;
		}

		[DebuggerHidden]
		void IDisposable.Dispose()
		{
			// States -3 and 1 through 17 run ajbc before the references are dropped. Any other
			// state skips it.
			switch (ajag)
			{
			case -3:
			case 1:
			case 2:
			case 3:
			case 4:
			case 5:
			case 6:
			case 7:
			case 8:
			case 9:
			case 10:
			case 11:
			case 12:
			case 13:
			case 14:
			case 15:
			case 16:
			case 17:
				ajbc();
				break;
			}
			ajai = default(abz);
			ajaj = null;
			ajak = null;
			ajam = null;
			ajan = null;
			ajao = null;
			ajap = null;
			ajaq = null;
			ajar = null;
			ajas = default(System.Numerics.BigInteger);
			ajau = null;
			ajaw = null;
			ajax = null;
			ajay = null;
			ajaz = null;
			ajbb = null;
			// -2 is not among the states that run ajbc, so a second Dispose skips ajbc.
			ajag = -2;
		}
	}
}
