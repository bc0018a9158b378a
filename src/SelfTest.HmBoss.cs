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
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace PassiveTree;

public static partial class SelfTest
{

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
		yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0f, 0f, -6f)), 40f, (bool ok, string s) => { });
		yield return Until(() => run.Status == 3, 10f);
		Character[] mobs = run.Mobs().ToArray();
		foreach (Character c in mobs)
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
				});
			}
		}
		yield return HmWalk(run, run.World(run.Plan.ArenaAt + new Vector3(0f, 0f, 14f)), 60f, delegate(bool ok, string s)
		{
			if (!ok)
			{
				Line("    walk: " + s);
			}
		});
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

	/// <summary>
	/// For presets 1 and 3, it sets and lays the preset, then spawns three probes in the entry cell
	/// with roles 0, 4 and 2 and records damage factor, health, stars and cap for each. Each probe
	/// is destroyed before the next, and the two rows are compared probe by probe.
	/// </summary>
	private static IEnumerator HmBossPreset(HallMapRun run)
	{
		Vector3 at = run.World(run.Plan.Entry.At + new Vector3(4f, 0.3f, 4f));
		int cell = run.Plan.Entry.Index;
		string boss = HallsBosses.MapBoss(Theme.Swamp);
		(string, string, int)[] probes =
		[
			("room creature", "Draugr", 0),
			("boss room clone", boss, 4),
			("top boss", boss, 2)
		];
		// Keyed by preset number; each row keeps probe order, so index j means the same probe in
		// both.
		Dictionary<int, List<(float dmg, float hp, int stars, int cap)>> got = new Dictionary<int, List<(float, float, int, int)>>();
		int[] presets = new int[2] { 1, 3 };
		foreach (int pr in presets)
		{
			DifficultyPreset.Chosen.Value = pr;
			DifficultyPreset.Lay();
			yield return W(0.5f);
			List<(float, float, int, int)> row = new List<(float, float, int, int)>();
			foreach (var (label, name, role) in probes)
			{
				Character c = run.SpawnMob(name, at, cell, role, 0);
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
				int stars = (c.IsBoss() ? BossStars.Of(c) : CreatureStars.Of(c));
				row.Add((EnemyDifficulty.DamageFactor(c), c.GetMaxHealth(), stars, BossStars.Cap));
				Line($"    preset {pr} {label} {name}: dmg× {EnemyDifficulty.DamageFactor(c):0.000}, hp {c.GetMaxHealth():0}, ★{stars} (cap {BossStars.Cap})");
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
}
