/*
 * Boss handling in the generated hall maps is exercised two ways. HmBossClones inspects boss
 * prefabs and lookup tables without starting a run. HmBossTop, HmBossHildir and HmBossEmpty each
 * build a map, launch it, enter its lobby and drive the run; the first two go through
 * HmBossToArena, then kill the bosses and check the run status, counters, altar and chests. Global
 * counters are read before the kills so only the deltas are judged. Each map id goes into
 * hmTestMaps, and HmPurgeMine runs at the end of every path that got a run. The Inc, More, Flat
 * and F1 helpers build stat modifiers for HmTough.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using PassiveTree.Stats;
using PassiveTree.Tree;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace PassiveTree;

public static partial class SelfTest
{
	/// <summary>
	/// Runs four passes. Every id from AllIds must carry no defeat key, no boss event and no AI
	/// messages. A fixed table of five clones is checked field by field. Each theme's map boss must
	/// exist with a donor other than itself. The ZilThungr room must yield exactly its pair.
	/// </summary>
	private static void HmBossClones()
	{
		Line("  -- clones --");
		foreach (string item in Halls.HallsBosses.AllIds())
		{
			GameObject prefab = ZNetScene.instance.GetPrefab(item);
			Character val = ((prefab != null) ? prefab.GetComponent<Character>() : null);
			BaseAI val2 = ((prefab != null) ? prefab.GetComponent<BaseAI>() : null);
			// A missing Character fails the check, while a missing BaseAI is accepted; the message
			// prints each value so a failing id shows which field broke.
			Ac(val != null && val.m_defeatSetGlobalKey == "" && val.m_bossEvent == "" && (val2 == null || (val2.m_spawnMessage == "" && val2.m_deathMessage == "" && val2.m_alertedMessage == "")), item + " is not its world boss: key «" + ((val != null) ? val.m_defeatSetGlobalKey : null) + "», event «" + ((val != null) ? val.m_bossEvent : null) + "», words «" + ((val2 != null) ? val2.m_spawnMessage : null) + ((val2 != null) ? val2.m_deathMessage : null) + ((val2 != null) ? val2.m_alertedMessage : null) + "»");
		}
		(string, float, float, int)[] tuples = new (string, float, float, int)[]
		{
			("PoV_HallsBoss_Brenna", 2750f, 1f, 19),
			("PoV_HallsBoss_Geirrhafa", 8600f, 1f, 77),
			("PoV_HallsBoss_Thungr", 8000f, 0.85f, 97),
			("PoV_HallsBoss_Zil", 5000f, 0.85f, 97),
			("PoV_HallsBoss_Reto", 35000f, 1.1f, 181)
		};
		// Each tuple holds (prefab id, expected health, damage factor, native level); for example,
		// Thungr wants 8000 hp, factor 0.85 and native 97.
		foreach (var (text, num, num2, num3) in tuples)
		{
			GameObject prefab2 = ZNetScene.instance.GetPrefab(text);
			Character val3 = ((prefab2 != null) ? prefab2.GetComponent<Character>() : null);
			CharacterDrop val4 = ((prefab2 != null) ? prefab2.GetComponent<CharacterDrop>() : null);
			// These five must be their own donor, carry no drops and keep scale 1. The val3 check
			// short-circuits before prefab2 is touched, and the message takes the "missing" branch
			// in that case.
			Ac(val3 != null && val3.m_boss && val3.m_defeatSetGlobalKey == "" && val3.m_bossEvent == "" && Mathf.Approximately(val3.m_health, num) && (val4 == null || val4.m_drops.Count == 0) && (Mathf.Approximately(prefab2.transform.localScale.x, 1f) && HallsBosses.NativeOf(text) == num3 && Mathf.Approximately(HallsBosses.DamageFactor(text), num2)) && HallsBosses.DonorOf(text) == text, text + ": " + ((val3 == null) ? "missing" : $"boss {val3.m_boss}, key «{val3.m_defeatSetGlobalKey}», event «{val3.m_bossEvent}», hp {val3.m_health} (want {num}), drops {((val4 != null) ? val4.m_drops.Count : 0)}, scale {prefab2.transform.localScale.x:0.00}, native {HallsBosses.NativeOf(text)} (want {num3}), kd {HallsBosses.DamageFactor(text)}, donor {HallsBosses.DonorOf(text)}"));
		}
		Theme[] array = new Theme[7]
		{
			Theme.Meadows,
			Theme.Forest,
			Theme.Swamp,
			Theme.Mountain,
			Theme.Plains,
			Theme.Mist,
			Theme.Ash
		};
		for (int i = 0; i < array.Length; i++)
		{
			// A null id skips the prefab lookup, leaving val5 null so the check fails instead of
			// throwing.
			string bossId = HallsBosses.MapBoss(array[i]);
			GameObject prefab3 = ((bossId != null) ? ZNetScene.instance.GetPrefab(bossId) : null);
			Character val5 = ((prefab3 != null) ? prefab3.GetComponent<Character>() : null);
			// Unlike the table above, a theme's map boss must come from a different donor prefab.
			Ac(val5 != null && val5.m_bossEvent == "" && val5.m_defeatSetGlobalKey == "" && HallsBosses.NativeOf(bossId) > 0 && HallsBosses.DonorOf(bossId) != bossId, $"{array[i]}: {bossId} {((val5 == null) ? "missing" : $"event «{val5.m_bossEvent}», key «{val5.m_defeatSetGlobalKey}», native {HallsBosses.NativeOf(bossId)}, donor {HallsBosses.DonorOf(bossId)}")}");
		}
		// Plains is passed as the theme; the result must hold both ids and nothing else.
		string[] array2 = HallsBosses.RoomBosses("PT_HallRoom_BossRoom_ZilThungr", Theme.Plains);
		Ac(array2.Length == 2 && array2.Contains("PoV_HallsBoss_Thungr") && array2.Contains("PoV_HallsBoss_Zil"), "the ZilThungr room brings both: " + string.Join(AgComma, array2));
	}

	/// <summary>
	/// Walks the entrance, waits for status 3, kills every mob and force-clears every fight cell so
	/// nothing blocks the path. It then walks the main path up to the boss cell and into the arena,
	/// and returns once a role-2 mob exists there or GbClear runs out.
	/// </summary>
	private static IEnumerator HmBossToArena(HallMapRun run)
	{
		yield return Until(() => run.Door == 2, 60f);
		// The entrance walk does not pass mine: true, unlike the later walks; its outcome is
		// ignored.
		yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0f, 0f, -6f)), 40f, (bool ok, string s) => { }, alive: true, mine: false);
		yield return Until(() => run.Status == 3, 10f);
		Character[] array = run.Mobs();
		foreach (Character c in array)
		{
			c.Damage(HKill(Player.m_localPlayer, c.transform.position));
		}
		// Cells already at state 2 are skipped so their rewards are not placed a second time.
		foreach (PlacedCell item in run.Plan.Cells.Where((PlacedCell c) => c.Fight && run.CellState(c.Index) != 2))
		{
			// Writes the same "st" value that CellState reports as cleared.
			run.Z.Set(run.C(item.Index, "st"), 2);
			run.PlaceRewards(item);
		}
		yield return W(1f);
		foreach (int mainPath in run.Plan.MainPath())
		{
			// The loop stops before the boss cell; the arena is approached by its own walk below,
			// 14 units along z from ArenaAt.
			if (mainPath == run.Plan.BossIndex)
			{
				break;
			}
			PlacedCell placedCell = run.Plan.Cell(mainPath);
			if (placedCell != null)
			{
				yield return HmWalk(run, run.World(placedCell.At + new Vector3(-2f, 0f, -2f)), 60f, delegate(bool ok, string s)
				{
					if (!ok)
					{
						Line("    walk: " + s);
					}
				}, alive: true, mine: true);
			}
		}
		yield return HmWalk(run, run.World(run.Plan.ArenaAt + new Vector3(0f, 0f, 14f)), 60f, delegate(bool ok, string s)
		{
			if (!ok)
			{
				Line("    walk: " + s);
			}
		}, alive: true, mine: true);
		// Role 2 on a mob's ZDO marks a boss here and in every later filter.
		yield return Until(() => (from c in run.Mobs(run.Plan.BossIndex)
			where c.m_nview.GetZDO().GetInt("pt.hmap.role") == 2
			select c).Count() > 0, GbClear);
		yield return W(2.5f);
	}

	private static string HmBossDesc(Character c)
	{
		// The damage multiplier falls back to 1 when "pt.halls.dmg" was never set on the ZDO.
		return string.Format("{0} lv {1} (native {2}) ★{3} hp {4:0} dmg× {5:0.00} boss {6}", Utils.GetPrefabName(((Component)c).gameObject), CreatureLevels.Of(c), HallsBosses.NativeOf(Utils.GetPrefabName(((Component)c).gameObject)), BossStars.Of(c), c.GetMaxHealth(), c.m_nview.GetZDO().GetFloat("pt.halls.dmg", 1f), c.IsBoss());
	}

	private static IEnumerator HmBossTop(Player p)
	{
		Line("  -- top: a Forest map, the Mountain's boss room on top --");
		// The star limit is raised to 12 only when that config entry exists.
		if (RarityRoll.MaxStars != null)
		{
			RarityRoll.MaxStars.Value = 12;
		}
		// First throws if no plain, non-unique Mountain boss room without Hildir is defined.
		RoomDef topRoom = HallMapDefs.Rooms.First((RoomDef q) => q.Type == RoomType.BossRoom && q.Biome == Theme.Mountain && q.Hildir == null && !q.Unique);
		// A Forest map topped by a Mountain room proves that the arena follows the top room's
		// biome, not the entrance's.
		HallMap m = HallMapDemo.Make(Theme.Forest, 0, 0, null, topRoom.Id);
		hmTestMaps.Add(m.Id);
		(string, int)[] array = new (string, int)[5]
		{
			("boss-stars", 5),
			("stars-all", 5),
			("extra-bosses", 1),
			("unique-sure", 5),
			("kill-loot", 5)
		};
		for (int j = 0; j < array.Length; j++)
		{
			var (id, affixTier) = array[j];
			// Roll 1 fixes each affix at its strongest roll, so the expectations below are exact.
			m.Affixes.Add(new MapAffix
			{
				Id = id,
				Tier = affixTier,
				Roll = 1f
			});
		}
		// The affix values are read back from the map so the expectations follow whatever the
		// tiers resolve to.
		int bs = HallMapAffixes.BossStars(m);
		int sa = HallMapAffixes.StarsAll(m);
		int ex = HallMapAffixes.ExtraBosses(m);
		Line($"  map level {m.Level}, top {m.TopRoom} (boss {m.Boss}), affixes boss-stars {bs}, stars-all {sa}, extra-bosses {ex}, kill-loot {HallMapAffixes.KillQty(m):0}/{HallMapAffixes.KillRarity(m):0} %, unique-sure {HallMapAffixes.UniqueSure(m)}; star cap {BossStars.Cap}");
		var (ok, text, _) = HmLaunch(m, p.GetPlayerID());
		Ac(ok, "launched: " + text);
		if (!ok)
		{
			yield break;
		}
		HallMapRun run = null;
		// The callback is the only way run gets set; a null afterwards means the lobby was never
		// reached.
		yield return HmEnterLobby(p, m, delegate(HallMapRun x)
		{
			run = x;
		});
		if (run == null)
		{
			Ac(ok: false, "no lobby");
			yield break;
		}
		Ac(run.Plan.HasArena && run.Plan.ArenaBiome == Theme.Mountain && run.Plan.TopRoom?.Id == topRoom.Id, $"the arena is the top room's biome: has {run.Plan.HasArena}, {run.Plan.ArenaBiome} (entrance {m.Biome})");
		yield return HmBossToArena(run);
		List<Character> bosses = (from c in run.Mobs(run.Plan.BossIndex)
			where c.m_nview.GetZDO().GetInt("pt.hmap.role") == 2
			select c).ToList();
		string want = HallsBosses.MapBoss(Theme.Mountain);
		Line("    " + string.Join("; ", bosses.Select(HmBossDesc).ToArray()));
		// One top boss plus ex extras, all the Mountain's clone; with ex 1 that is two copies of
		// want.
		Ac(bosses.Count == 1 + ex && bosses.All((Character c) => Utils.GetPrefabName(((Component)c).gameObject) == want), $"the top boss is the Mountain's clone {want}, with the extra boss: {bosses.Count} (want {1 + ex})");
		// Level is the larger of the map level and the clone's native level; for example, map 30
		// with native 77 gives 77.
		Ac(bosses.All((Character c) => c.IsBoss() && CreatureLevels.Of(c) == Mathf.Max(m.Level, HallsBosses.NativeOf(want))), $"on the boss ladder at max(map {m.Level}, native {HallsBosses.NativeOf(want)})");
		// With bs 3, sa 2 and a cap of 12, the floor is min(2 + 3 + 2, 12) = 7; a lower cap
		// becomes the floor itself.
		int floor = Mathf.Min(2 + bs + sa, BossStars.Cap);
		Ac(bosses.All((Character c) => BossStars.Of(c) >= floor && BossStars.Of(c) <= BossStars.Cap), $"stars: the preset's roll + 2 + boss-stars {bs} + stars-all {sa}, at least {floor}, at most the cap {BossStars.Cap}: {string.Join(",", bosses.Select((Character c) => BossStars.Of(c)))}");
		_ = (from c in run.Mobs()
			where c.m_nview.GetZDO().GetInt("pt.hmap.role") == 0
			select c).ToList().Count;
		// Snapshots taken before the kills, so the checks below count only drops from this fight.
		int dd0 = HallsBosses.DonorDropped;
		int sure0 = HallMapBossRules.Sure;
		foreach (Character item in bosses)
		{
			item.Damage(HKill(Player.m_localPlayer, item.transform.position));
		}
		yield return Until(() => run.Status == 4, 20f);
		yield return W(1.5f);
		Ac(run.Status == 4, "all the top bosses down: the run is won");
		Ac(HallsBosses.DonorDropped > dd0, $"the clone dropped its donor's vanilla loot: {HallsBosses.DonorDropped - dd0} stacks");
		Ac(HallMapBossRules.Sure - sure0 >= bosses.Count, $"unique-sure: a unique from each boss: {HallMapBossRules.Sure - sure0} of {bosses.Count}");
		int tier = run.Tier;
		// A tier of zero or below passes without an altar.
		Ac(tier <= 0 || run.AltarWaits(Player.m_localPlayer.GetPlayerID()), $"the ascension altar waits for the top boss's killer (tier {tier})");
		// Chests equal min(chest anchors in the arena layout, 2 + tier). Tier 3 with 4 anchors
		// gives 4; a negative tier counts as 0, giving 2.
		Ac(run.Count(run.Plan.BossIndex, HallMapRun.Src.Chest) == Mathf.Min(HallMapLayouts.Arena(run.Plan.ArenaBiome).AnchorsOf("chest").Count, 2 + Mathf.Max(0, tier)), $"the arena chests stay: {run.Count(run.Plan.BossIndex, HallMapRun.Src.Chest)} (2 + tier {tier})");
		HmPurgeMine(p);
	}

	private static IEnumerator HmBossHildir(Player p)
	{
		Line("  -- hildir: Zil and Thungr on top --");
		// The map names the Zil and Thungr room directly as its top room.
		HallMap m = HallMapDemo.Make(Theme.Plains, 0, 0, null, "PT_HallRoom_BossRoom_ZilThungr");
		hmTestMaps.Add(m.Id);
		var (ok, text, _) = HmLaunch(m, p.GetPlayerID());
		Ac(ok, "launched: " + text);
		if (!ok)
		{
			yield break;
		}
		HallMapRun run = null;
		yield return HmEnterLobby(p, m, delegate(HallMapRun x)
		{
			run = x;
		});
		if (run == null)
		{
			Ac(ok: false, "no lobby");
			yield break;
		}
		yield return HmBossToArena(run);
		List<Character> l = (from c in run.Mobs(run.Plan.BossIndex)
			where c.m_nview.GetZDO().GetInt("pt.hmap.role") == 2
			select c).ToList();
		Line("    " + string.Join("; ", l.Select(HmBossDesc).ToArray()));
		List<string> list = (from x in l.Select((Character c) => Utils.GetPrefabName(((Component)c).gameObject)).OrderBy((string x) => x)
			select x).ToList();
		// Sorting the names first makes spawn order irrelevant, while a duplicate or a third boss
		// still fails.
		Ac(list.SequenceEqual(new string[2] { "PoV_HallsBoss_Thungr", "PoV_HallsBoss_Zil" }), "both rise: " + string.Join(", ", list));
		// Each must show a boss bar, level max(map level, 97), a damage factor within 0.01 of 0.85
		// and at least min(2, cap) stars.
		Ac(l.All((Character c) => c.IsBoss() && CreatureLevels.Of(c) == Mathf.Max(m.Level, 97) && Mathf.Abs(c.m_nview.GetZDO().GetFloat("pt.halls.dmg", 1f) - 0.85f) < 0.01f && !(BossStars.Of(c) < Mathf.Min(2, BossStars.Cap))), $"Hildir's pair: a boss bar, the ladder from 97 to the map's {m.Level}, kd 0.85, +2 stars under the cap {BossStars.Cap}");
		int rolls0 = HallMapBossRules.HildirRolls;
		foreach (Character item in l)
		{
			item.Damage(HKill(Player.m_localPlayer, item.transform.position));
		}
		yield return Until(() => run.Status == 4, 20f);
		yield return W(1.5f);
		// The gear roll counter must grow by exactly 5 across both kills.
		Ac(run.Status == 4 && HallMapBossRules.HildirRolls - rolls0 == 5, $"won; their own gear rolls on the kill: {HallMapBossRules.HildirRolls - rolls0} (want 3 + 2)");
		HmPurgeMine(p);
	}

	/// <summary>
	/// Builds a Swamp map with no top room and checks its plan before launch. With preset set, it
	/// runs the difficulty probes. With empty set, it clears the fight rooms to show that the last
	/// clear wins the run.
	/// </summary>
	private static IEnumerator HmBossEmpty(Player p, bool empty, bool preset)
	{
		Line("  -- empty top cell" + (preset ? " (+ the presets)" : "") + " --");
		HallMap m = HallMapDemo.Make(Theme.Swamp, 0, 0);
		hmTestMaps.Add(m.Id);
		HallMapPlan plan = HallMapPlan.Of(m);
		List<string> list = plan.Verify();
		// Verify returns the list of problems, so an empty list means the plan is sound; the main
		// path must still span more than one cell.
		Ac(!m.HasBoss && !plan.HasArena && list.Count == 0 && plan.MainPath().Count > 1, $"no top room: no final fight, the plan holds ({string.Join("; ", list)}), main path {plan.MainPath().Count} cells");
		var (ok, text, _) = HmLaunch(m, p.GetPlayerID());
		Ac(ok, "launched: " + text);
		if (!ok)
		{
			yield break;
		}
		HallMapRun run = null;
		yield return HmEnterLobby(p, m, delegate(HallMapRun x)
		{
			run = x;
		});
		if (run == null)
		{
			Ac(ok: false, "no lobby");
			yield break;
		}
		yield return Until(() => run.Door == 2, 60f);
		Ac(run.ArenaObject == null, "no arena was built");
		yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0f, 0f, -6f)), 40f, (bool walked, string s) => { }, alive: true, mine: false);
		yield return Until(() => run.Status == 3, 10f);
		if (preset)
		{
			yield return HmBossPreset(run);
		}
		if (!empty)
		{
			// Without the empty flag, the run is left after the entrance, or after the probes.
			HmPurgeMine(p);
			yield break;
		}
		List<PlacedCell> cells = run.Plan.Cells.Where((PlacedCell c) => c.Fight).ToList();
		// Every fight cell but the first is cleared; the run must stay at status 3 until that last
		// one goes too.
		foreach (PlacedCell item in cells.Skip(1))
		{
			run.Z.Set(run.C(item.Index, "st"), 2);
			run.PlaceRewards(item);
		}
		yield return W(2f);
		Ac(run.Status == 3, $"one fight room still standing: the run goes on ({run.Status})");
		run.Z.Set(run.C(cells[0].Index, "st"), 2);
		run.PlaceRewards(cells[0]);
		yield return Until(() => run.Status == 4, 6f);
		// A win here must leave no altar prop and no pending ascension.
		Ac(run.Status == 4 && !run.AltarWaits(Player.m_localPlayer.GetPlayerID()) && HmProps(run, HmKind.Altar).Count == 0, $"every fight room cleared: won {run.Status}, no altar, no ascension");
		// Either door state 1 or 2 counts as the victory exit.
		yield return Until(() => run.Door == 1 || run.Door == 2, 10f);
		Ac(run.Door == 1 || run.Door == 2, $"the way out as after a victory: the great door rises ({run.Door})");
		HmPurgeMine(p);
	}

	/// <summary>
	/// For presets 1 and 3, it sets and lays the preset, then spawns three probes in the entry cell
	/// with roles 0, 4 and 2 and records damage factor, health, stars and cap for each. Each probe
	/// is destroyed before the next, and the two rows are compared probe by probe.
	/// </summary>
	private static IEnumerator HmBossPreset(HallMapRun run)
	{
		Vector3 at = run.World(run.Plan.Entry.At + new Vector3(4f, 0.3f, 4f));
		int cell = run.Plan.Entry.Index;
		string text = HallsBosses.MapBoss(Theme.Swamp);
		(string, string, int)[] probes =
		[
			("room creature", "Draugr", 0),
			("boss room clone", text, 4),
			("top boss", text, 2)
		];
		// Keyed by preset number; each row keeps probe order, so index j means the same probe in
		// both.
		Dictionary<int, List<(float dmg, float hp, int stars, int cap)>> got = new Dictionary<int, List<(float, float, int, int)>>();
		int[] array = new int[2] { 1, 3 };
		foreach (int pr in array)
		{
			DifficultyPreset.Chosen.Value = pr;
			DifficultyPreset.Lay();
			yield return W(0.5f);
			List<(float, float, int, int)> row = new List<(float, float, int, int)>();
			(string, string, int)[] array2 = probes;
			foreach (var (text2, name, role) in array2)
			{
				Character c = run.SpawnMob(name, at, cell, role);
				if (c == null)
				{
					// A failed spawn stores stars -1, which fails the later easy.stars >= 0 test
					// while keeping the row aligned.
					row.Add((0f, 0f, -1, 0));
					continue;
				}
				yield return W(0.3f);
				// Bosses report boss stars and other mobs report creature stars, so each probe is
				// judged on its own scale.
				int num = (c.IsBoss() ? BossStars.Of(c) : CreatureStars.Of(c));
				row.Add((EnemyDifficulty.DamageFactor(c), c.GetMaxHealth(), num, BossStars.Cap));
				Line($"    preset {pr} {text2} {name}: dmg× {EnemyDifficulty.DamageFactor(c):0.000}, hp {c.GetMaxHealth():0}, ★{num} (cap {BossStars.Cap})");
				// Destroying each probe stops it from lingering near the spawn point for the next
				// probe or preset.
				ZNetScene.instance.Destroy(((Component)c).gameObject);
			}
			got[pr] = row;
		}
		for (int j = 0; j < probes.Length; j++)
		{
			var (easy, hard) = (got[1][j], got[3][j]);
			// Hard must deal strictly more damage than easy, and stars may exceed a cap below 2 up
			// to 2.
			Ac(easy.stars >= 0 && hard.dmg > easy.dmg && easy.stars <= Mathf.Max(easy.cap, 2) && hard.stars <= Mathf.Max(hard.cap, 2), $"{probes[j].Item1} follows the preset: dmg× easy {easy.dmg:0.000} < hard {hard.dmg:0.000}; stars {easy.stars}/{easy.cap}, {hard.stars}/{hard.cap}");
		}
	}

	/// <summary>
	/// An empty subject list becomes a null Overs rather than an empty array; More and Flat follow
	/// the same rule.
	/// </summary>
	private static Mod Inc(Stat s, float v, params Subject[] o)
	{
		return new Mod(s, v, via: false)
		{
			Form = Form.Inc,
			Overs = ((o.Length != 0) ? o : null)
		};
	}

	private static Mod More(Stat s, float v, params Subject[] o)
	{
		return new Mod(s, v, via: false)
		{
			Form = Form.More,
			Overs = ((o.Length != 0) ? o : null)
		};
	}

	private static Mod Flat(Stat s, float v, params Subject[] o)
	{
		return new Mod(s, v, via: false)
		{
			Form = Form.Flat,
			Overs = ((o.Length != 0) ? o : null)
		};
	}

	/// <summary>
	/// A heavy stack of modifiers: the last entry keeps the Mod constructor's default form, since
	/// no Form is set.
	/// </summary>
	private static Mod[] HmTough()
	{
		return
		[
			Inc(Stat.DamagePct, 6f),
			More(Stat.DamagePct, 4f),
			Inc(Stat.AttackSpeedPct, 0.5f),
			Inc(Stat.CastSpeedPct, 0.5f),
			Inc(Stat.MoveSpeedPct, 0.25f),
			Flat(Stat.MaxHealthFlat, 1500f),
			Inc(Stat.ArmorPct, 1f),
			Flat(Stat.MaxStaminaFlat, 400f),
			Flat(Stat.MaxEitrFlat, 600f),
			Inc(Stat.StaminaRegenPct, 4f),
			Inc(Stat.EitrRegenPct, 4f),
			Flat(Stat.CritChance, 0.3f),
			new Mod(Stat.LifestealPct, 0.05f, via: false)
		];
	}

	/// <summary>
	/// A flat modifier of exactly 1 on the given stat.
	/// </summary>
	private static Mod F1(Stat s)
	{
		return new Mod(s, 1f, via: false)
		{
			Form = Form.Flat
		};
	}

	/// <summary>
	/// Recomputed on each read, under the BepInEx config folder.
	/// </summary>
	private static string HmBuildFile => Path.Combine(Paths.ConfigPath, "pov-hmap-build.txt");
}
