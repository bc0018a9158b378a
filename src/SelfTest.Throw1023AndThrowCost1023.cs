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
	// Throws each weapon kind, checks how the projectile flies and sounds, then throws a returning knife
	// five times and checks it comes back to the hand without long frames.
	static IEnumerator Throw1023Step(Player p)
	{
		ErrStart();
		int bad = 0;
		// Paired with every case's throw row, and the final knife loop relies on it to get the
		// knife back into the hand.
		Mod returnRow = new Mod(Stat.ThrownReturnOnImpact, 1f, false);
		// The flight label is what the case expects; it is compared with the label read from the
		// live projectile's ShieldFlightFx.
		var cases = new (string name, string prefab, Mod row, string flight)[]
		{
			("knife", "KnifeFlint", new Mod(Stat.KnifeAltThrow, 1f, false), "point"),
			("axe", "AxeBronze", new Mod(Stat.WeaponThrow, 1f, false) { Overs = new[] { Subject.Axes } }, "wheel"),
			("club", "Club", new Mod(Stat.WeaponThrow, 1f, false) { Overs = new[] { Subject.Clubs } }, "wheel"),
			("shield", "ShieldWood", new Mod(Stat.ShieldThrow, 1f, false), "disc"),
		};
		// Every throw faces this one direction, and the target is later placed along it.
		Vector3 dir = RcOpen(p, 16f);

		foreach (var c in cases)
		{
			Clear(p);
			Rows(new[] { c.row, returnRow });
			yield return W(0.4f);
			ItemDrop.ItemData item = GiveRaw(p, c.prefab);
			if (item == null)
			{
				Line("  " + c.name + ": no such item, skipped");
				continue;
			}
			p.EquipItem(item, true);
			yield return W(0.5f);

			p.transform.rotation = Quaternion.LookRotation(dir);
			p.SetLookDir(dir, 0f);
			// The counter at index 35 is sampled here and again after the 0.4 s wait; the
			// difference must be exactly 1.
			int sounds = WaveFx.Shown[35];
			p.AddStamina(999f);
			// The second argument is false only for the shield, so the shield is thrown through
			// the other attack than the rest.
			bool started = p.StartAttack(null, c.name != "shield");
			Projectile proj = null;
			float waited = 0f;
			// Polls every 0.05 s for up to 1.5 s for a projectile owned by this player; if none
			// appears, flew stays false and flight stays AgNone, so the check fails.
			while (waited < 1.5f && proj == null)
			{
				yield return W(0.05f);
				proj = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).FirstOrDefault(pr => pr.m_owner == p);
				waited += 0.05f;
			}

			string flight = AgNone;
			Quaternion before = Quaternion.identity;
			Quaternion after = Quaternion.identity;
			bool trail = false;
			bool flew = proj != null;
			if (proj != null)
			{
				ShieldFlightFx fx = proj.GetComponent<ShieldFlightFx>();
				// A projectile without ShieldFlightFx counts as "point"; otherwise the private
				// wheel field, read by reflection, picks "wheel" or "disc".
				flight = fx == null ? "point" : (bool)AccessTools.Field(typeof(ShieldFlightFx), "wheel").GetValue(fx) ? "wheel" : "disc";
				before = proj.m_visual.transform.localRotation;
				float scale = Time.timeScale;
				// At 0.2 speed the 0.25 s real-time wait (unaffected by timeScale) covers only
				// 0.05 s of game time, which keeps the projectile in view while its spin and trail
				// are sampled.
				Time.timeScale = 0.2f;
				yield return new WaitForSecondsRealtime(0.25f);
				// The projectile may be destroyed during the wait; then after falls back to
				// before, giving 0° of turn and failing the spin check.
				after = proj != null && proj.m_visual != null ? proj.m_visual.transform.localRotation : before;
				trail = proj != null && proj.GetComponentsInChildren<TrailRenderer>().Any(r => r.emitting && r.positionCount > 1);
				if (c.flight != "point")
					yield return Shot("throw1023-" + c.name, 0.05f);
				// Restored only after the screenshot, so the shot is taken at slow speed.
				Time.timeScale = scale;
			}
			yield return W(0.4f);

			int played = WaveFx.Shown[35] - sounds;
			Check(started & flew && flight == c.flight, string.Format("t1571 {0}: throw started {1}, flies as {2} (expected {3})", c.name, started, flight, c.flight));
			float turned = Quaternion.Angle(before, after);
			if (c.flight != "point")
				Check(turned > 1f & trail, string.Format("t1571 {0}: turned {1:0}° in 0.25 s at 0.2 speed, trail drawn {2}", c.name, turned, trail));
			Check(played == 1, string.Format("t1569 {0}: throw sound played {1} time(s) (expected 1)", c.name, played));
			// After landing, every ItemDrop of this prefab is destroyed so the next case starts
			// without leftovers; only valid views are touched, and ownership is claimed first.
			yield return W(2.5f);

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
		Rows(new[] { new Mod(Stat.KnifeAltThrow, 1f, false), returnRow });
		yield return W(0.4f);
		ItemDrop.ItemData knife = GiveRaw(p, "KnifeBlackMetal") ?? GiveRaw(p, "KnifeFlint");
		p.EquipItem(knife, true);
		yield return W(0.5f);

		// The target stands six units ahead, facing the player; huge health and disabled AI keep
		// it in place and alive through five hits.
		Character target = RcSpawn("Greyling", p.transform.position + dir * 6f, -dir);
		if (target != null)
		{
			target.SetMaxHealth(50000f);
			target.SetHealth(50000f);
			MonsterAI ai = target.GetComponent<MonsterAI>();
			if (ai != null) ai.enabled = false;
		}
		yield return W(0.4f);

		float worst = 0f;
		int back = 0;
		int thrown = 0;
		var frames = new List<string>();
		for (int i = 0; i < 5; i++)
		{
			// worst is reset for each throw and merged back at the end, so both the per-throw list
			// and the overall maximum survive. Throws of 30, 80 and 40 ms log "30,80,40" and leave
			// worst at 80 ms.
			float worstBefore = worst;
			worst = 0f;
			p.transform.rotation = Quaternion.LookRotation(dir);
			p.SetLookDir(dir, 0f);
			p.AddStamina(999f);
			if (p.StartAttack(null, true)) thrown++;

			// Two phases: left turns true once the knife is locked by ThrownSlots or unequipped,
			// and then the loop ends when the knife is equipped and unlocked again, or after 3 s
			// of unscaled time.
			bool left = false;
			float t = 0f;
			while (t < 3f)
			{
				worst = Mathf.Max(worst, Time.unscaledDeltaTime);
				yield return null;
				if (!left)
					left = ThrownSlots.Locked(knife) || !p.IsItemEquiped(knife);
				else if (p.IsItemEquiped(knife) && !ThrownSlots.Locked(knife))
					break;
				t += Time.unscaledDeltaTime;
			}
			if (p.IsItemEquiped(knife)) back++;

			p.AddStamina(999f);
			// A normal attack follows, so the later check also covers the knife staying in hand
			// through an ordinary swing.
			p.StartAttack(null, false);
			t = 0f;
			while (t < 1.4f)
			{
				worst = Mathf.Max(worst, Time.unscaledDeltaTime);
				yield return null;
				t += Time.unscaledDeltaTime;
			}

			Check(p.IsItemEquiped(knife), string.Format("t1546 throw {0}: knife in hand after the return and an ordinary attack: {1}, worst frame {2:0} ms", i + 1, p.IsItemEquiped(knife), worst * 1000f));
			frames.Add((worst * 1000f).ToString("0"));
			worst = Mathf.Max(worst, worstBefore);
		}

		Line("  t1546 worst frame per throw, ms: " + string.Join(AgComma, frames.ToArray()));
		// Passes only if all five throws started, all five knives came back, and no frame reached
		// 250 ms.
		Check(thrown == 5 && back == 5 && worst < 0.25f, string.Format("t1546 five knife throws with return: thrown {0}, back in hand {1}, worst frame {2:0} ms (expected 5, 5, < 250 ms)", thrown, back, worst * 1000f));
		if (target != null)
			ZNetScene.instance.Destroy(target.gameObject);

		Clear(p);
		// Empty rows leave no test mods active for whatever runs next.
		Rows(Array.Empty<Mod>());
		Line("  throw1023: " + (bad == 0 ? "OK" : bad + " problem(s)"));
		Line("  errors: " + ErrStop());

		// Writes an OK or NO line and counts each failure for the summary.
		void Check(bool ok, string what)
		{
			Line((ok ? "  OK: " : "  NO: ") + what);
			if (!ok) bad++;
		}
	}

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
