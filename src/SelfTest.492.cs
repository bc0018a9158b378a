/*
 * Two coroutine self-tests for thrown weapons, each run frame by frame against a live player. Both
 * repeat one pattern: clear the player, apply a set of Mod rows through Rows, wait, give and equip
 * a prefab, act, then log results through a local Check that counts failures into bad.
 * Throw1023Step checks flight style, spin, trail and sound for each weapon kind, then repeated
 * knife returns and frame times; ThrowCost1023Step compares measured stamina costs of primary,
 * alternate and throw attacks. Each case ends by destroying dropped copies of its prefab, and
 * ErrStart and ErrStop bracket each test so its error count is printed last.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{

	// Measures primary, alternate and throw costs per weapon and checks that a throw costs at least the
	// alternate attack (or the knob's share of the primary), ignores primary-attack cost rows and takes
	// alternate-attack cost rows.
	static IEnumerator ThrowCost1023Step(Player p)
	{
		ErrStart();
		int bad = 0;
		// -50% cost rows limited to primary or alternate attacks; each is later added on top of
		// the throw rows.
		Mod primaryCut = new Mod(Stat.CostPct, -0.5f, false) { Overs = new[] { Subject.PrimaryAttack } };
		Mod altCut = new Mod(Stat.CostPct, -0.5f, false) { Overs = new[] { Subject.AltAttack } };
		float ratio = Tunables.Of("throw.cost-vs-primary");
		Line(string.Format("  knob throw.cost-vs-primary = {0:0.##}", ratio));
		var cases = new (string name, string prefab, Mod[] rows, bool shield)[]
		{
			("knife", "KnifeCopper", new[] { new Mod(Stat.KnifeAltThrow, 1f, false) }, false),
			("axe", "AxeBronze", new[] { new Mod(Stat.WeaponThrow, 1f, false) { Overs = new[] { Subject.Axes } } }, false),
			("battleaxe + Heavy Grip", "Battleaxe", new[] { new Mod(Stat.WeaponThrow, 1f, false) { Overs = new[] { Subject.Axes } }, new Mod(Stat.HeavyGrip, 1f, false) }, false),
			("shield", "ShieldWood", new[] { new Mod(Stat.ShieldThrow, 1f, false) }, true),
		};
		// One box is reused by every MeasureAttackCost call, so Value and Kind are read right
		// after each measurement.
		var box = new CostBox();

		foreach (var c in cases)
		{
			Clear(p);
			Rows(Array.Empty<Mod>());
			// The primary and alternate baselines are measured with no throw rows active.
			yield return W(ArenaBumpsMax);
			ItemDrop.ItemData item = GiveRaw(p, c.prefab);
			if (item == null)
			{
				Line("  " + c.name + ": no such item, skipped");
				continue;
			}
			p.EquipItem(item, true);
			yield return W(0.4f);

			yield return MeasureAttackCost(p, false, box);
			float primary = box.Value;
			// Shields keep -1 here, so their floor below reduces to primary times the knob.
			float alternate = -1f;
			if (!c.shield)
			{
				// The battleaxe's alternate is measured with Heavy Grip on, matching the rows of
				// its throw case.
				if (c.prefab == "Battleaxe")
				{
					Rows(new[] { new Mod(Stat.HeavyGrip, 1f, false) });
					yield return W(ArenaBumpsMax);
				}
				yield return MeasureAttackCost(p, true, box);
				alternate = box.Value;
			}

			var costs = new float[3];
			var kinds = new string[3];
			// Three throw runs: the throw rows alone, plus the primary-attack cut, plus the
			// alternate-attack cut.
			var extra = new Mod[][] { new Mod[0], new[] { primaryCut }, new[] { altCut } };
			for (int i = 0; i < 3; i++)
			{
				Rows(c.rows.Concat(extra[i]).ToArray());
				yield return W(ArenaBumpsMax);
				// The inventory is emptied and the prefab given again, so the measured item is
				// created after the new rows apply.
				foreach (ItemDrop.ItemData old in p.GetInventory().GetAllItems().ToList())
				{
					if (p.IsItemEquiped(old)) p.UnequipItem(old, false);
					p.GetInventory().RemoveItem(old);
				}
				item = GiveRaw(p, c.prefab);
				p.EquipItem(item, true);
				yield return W(0.4f);
				yield return MeasureAttackCost(p, !c.shield, box);
				costs[i] = box.Value;
				kinds[i] = box.Kind;
			}

			Line(string.Format("  {0}: primary {1:0.0}, alternate {2}, throw {3:0.0} ({4}), ", c.name, primary, alternate >= 0f ? alternate.ToString("0.0") : "-", costs[0], kinds[0])
				+ string.Format("throw with -50% primary-attack cost {0:0.0}, with -50% alternate-attack cost {1:0.0}", costs[1], costs[2]));
			// With alternate 12, primary 20 and a knob of 0.5, floor is max(12, 10) = 12, and the
			// throw must cost at least 11.88 after the 1% slack.
			float floor = Mathf.Max(alternate, primary * ratio);
			Check(kinds[0] == "Projectile" && costs[0] >= floor * 0.99f, string.Format("{0} throw base {1:0.0} >= max(alternate {2:0.0}, {3:0.#} x primary {4:0.0}) = {5:0.0}", c.name, costs[0], alternate, ratio, primary, floor));
			Check(kinds.All(k => k == "Projectile"), c.name + ": all three measured attacks were throws (" + string.Join("/", kinds) + ")");
			Check(Mathf.Abs(costs[1] - costs[0]) <= 0.05f, string.Format("{0} throw ignores primary-attack cost rows: {1:0.0} vs {2:0.0}", c.name, costs[1], costs[0]));
			// A base throw cost of 14 must drop to about 7, within max(0.1, 14 × LumClipMax).
			Check(Mathf.Abs(costs[2] - costs[0] * 0.5f) <= Mathf.Max(0.1f, costs[0] * LumClipMax), string.Format("{0} throw takes alternate-attack cost rows: {1:0.0} (expected {2:0.0})", c.name, costs[2], costs[0] * 0.5f));

			// Empties the inventory and removes dropped copies, as in the throw test, before the
			// next weapon.
			foreach (ItemDrop.ItemData old in p.GetInventory().GetAllItems().ToList())
			{
				if (p.IsItemEquiped(old)) p.UnequipItem(old, false);
				p.GetInventory().RemoveItem(old);
			}
			foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
			{
				if (drop == null || drop.m_itemData?.m_dropPrefab == null || drop.m_itemData.m_dropPrefab.name != c.prefab) continue;
				ZNetView view = drop.GetComponent<ZNetView>();
				if (view != null && view.IsValid())
				{
					view.ClaimOwnership();
					ZNetScene.instance.Destroy(drop.gameObject);
				}
			}
		}

		Clear(p);
		Rows(Array.Empty<Mod>());
		Line("  throwcost1023: " + (bad == 0 ? "OK" : bad + " problem(s)"));
		Line("  errors: " + ErrStop());

		void Check(bool ok, string what)
		{
			Line((ok ? "  OK: " : "  NO: ") + what);
			if (!ok) bad++;
		}
	}
}
