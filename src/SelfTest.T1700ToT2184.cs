/*
 * Runs three coroutine self-tests against the player, and each one brackets its work with ErrStart
 * and ErrStop. The first throws blunt weapons at a spawned foe with a large health pool and counts
 * new ground slams on the shared ThrownImpact.Slams counter, once plainly and once with a bounce
 * mod. It then throws a sceptre and measures how far the first recorded smite lands from an
 * expected point. The second lands three fire hits on a Greydwarf and on a training dummy, with
 * and without extra mods, and reads the burn state. The third compares a ram's stamina cost with
 * and without a mastery, using a blocked hit as a control.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
	/// <summary>
	/// Yields nothing while t1657Pin is null, otherwise exactly one pair of the pin and a fixed
	/// label.
	/// </summary>
	private static IEnumerable<KeyValuePair<Minimap.PinData, string>> T1657Source()
	{
		if (t1657Pin != null)
		{
			yield return new KeyValuePair<Minimap.PinData, string>(t1657Pin, "t:selftest1657");
		}
	}

	/// <summary>
	/// Problems are tallied in bad, and every spawned object is put into made so the finally block
	/// can remove it, even after an early yield break.
	/// </summary>
	private static IEnumerator T1700Step(Player p)
	{
		ErrStart();
		int bad = 0;
		List<GameObject> made = new List<GameObject>();
		try
		{
			Clear(p);
			Rows(Array.Empty<Mod>());
			yield return W(0.4f);
			Vector3 dir = RcOpen(p, 16f);
			// Each null-conditional step turns a missing prefab, component or secondary attack
			// into null, which the check below reports.
			GameObject spear = ObjectDB.instance?.GetItemPrefab("SpearFlint")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack?.m_attackProjectile;
			if (spear == null)
			{
				T1700Check(cond: false, "no spear projectile (SpearFlint secondary)", ref bad);
				Line($"  t1700: {bad} problem(s)");
				Line("  errors: " + ErrStop());
				yield break;
			}
			int ground = LayerMask.GetMask("terrain", "Default", "static_solid");
			// The foe stands 8 m out along dir, and dir is passed by ref to every throw.
			Character foe = RcSpawn("Greyling", p.transform.position + dir * 8f, -dir);
			if (foe == null)
			{
				T1700Check(cond: false, "no Greyling", ref bad);
				Line($"  t1700: {bad} problem(s)");
				Line("  errors: " + ErrStop());
				yield break;
			}
			made.Add(foe.gameObject);
			Calm(new List<Character> { foe });
			// Damage is read as 5000 minus remaining health, so 4870 left means 130 damage; the
			// large pool keeps the foe alive through every throw.
			foe.SetMaxHealth(5000f);
			foe.SetHealth(5000f);
			yield return W(0.6f);
			string[] type = new string[2] { "Club", "SledgeStagbreaker" };
			for (int i = 0; i < type.Length; i++)
			{
				string it = type[i];
				ItemDrop.ItemData item = GiveRaw(p, it);
				if (item == null)
				{
					T1700Check(cond: false, it + ": not given", ref bad);
					continue;
				}
				// Health is reset before each throw so dmg covers only this throw.
				foe.SetHealth(5000f);
				// The slam counter is global, so only the difference across the throw is checked;
				// a plain throw must add exactly one.
				int slamsBefore = ThrownImpact.Slams;
				bool ok = T1700Throw(item, 0, ref bad, ref spear, ref dir, ref ground, ref foe, ref made);
				yield return W(0.5f);
				int slamsGot = ThrownImpact.Slams - slamsBefore;
				float dmg = 5000f - foe.GetHealth();
				T1700Check(ok && slamsGot == 1 && dmg > 0f, $"thrown {it} into the ground: slams {slamsGot} (expected 1), Greyling lost {dmg:0.#} health (expected > 0)", ref bad);
				p.GetInventory().RemoveItem(item);
			}
			// One flat bounce is the only active mod here, and T1700Throw gets 1 instead of 0 as
			// its second argument.
			Rows(new Mod[1] { new Mod(Stat.ProjectileBounce, 1f, isEnabled: false) { Form = Form.Flat } });
			yield return W(0.4f);
			ItemDrop.ItemData bouncer = GiveRaw(p, "Club");
			if (bouncer == null)
			{
				T1700Check(cond: false, "Club: not given", ref bad);
			}
			else
			{
				int slamsBefore2 = ThrownImpact.Slams;
				foe.SetHealth(5000f);
				bool ok2 = T1700Throw(bouncer, 1, ref bad, ref spear, ref dir, ref ground, ref foe, ref made);
				// Counts live projectiles that ProjMods.IsContinuation accepts and that carry this
				// exact club, which the check message reports as bounced copies.
				int copies = 0;
				Projectile[] all = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None);
				for (int k = 0; k < all.Length; k++)
				{
					Projectile pr = all[k];
					if (pr != null && ProjMods.IsContinuation(pr) && pr.m_weapon == bouncer)
					{
						copies++;
					}
				}
				// Sampled right after the throw without waiting, so only the first landing is
				// counted.
				int firstSlam = ThrownImpact.Slams - slamsBefore2;
				// Polls every 0.1 s for up to 8 s and stops early once two slams have arrived; a
				// second slam at 1.3 s ends the loop after about 13 waits.
				for (float w = 0f; w < 8f && ThrownImpact.Slams - slamsBefore2 < 2; w += 0.1f)
				{
					yield return W(0.1f);
				}
				int slamsTotal = ThrownImpact.Slams - slamsBefore2;
				T1700Check(ok2 && firstSlam == 1 && copies >= 1 && slamsTotal == 2, $"thrown club with +1 bounce: slam on the first landing {firstSlam} (expected 1), bounced copies {copies} (expected 1), slams after the bounce {slamsTotal} (expected 2)", ref bad);
				p.GetInventory().RemoveItem(bouncer);
				Rows(Array.Empty<Mod>());
				yield return W(ArenaBumpsMax);
			}
			ItemDrop.ItemData scept = null;
			scept = GiveRaw(p, "PT_SceptrePious");
			if (scept == null)
			{
				T1700Check(cond: false, "Sceptre of the Pious: not given", ref bad);
			}
			else
			{
				foe.SetHealth(5000f);
				// Cleared so that index 0 is the first smite from this throw.
				Smite.TestPoints.Clear();
				int slamsBefore3 = ThrownImpact.Slams;
				// The point lies ArenaFlat metres back from the foe toward the thrower along dir.
				Vector3 settlePos = foe.transform.position - dir * ArenaFlat;
				bool ok3 = T1700Throw(scept, 0, ref bad, ref spear, ref dir, ref ground, ref foe, ref made);
				yield return W(0.5f);
				float dmg2 = 5000f - foe.GetHealth();
				// -1 when nothing was recorded, which fails the smpAt >= 0 test.
				float smpAt = ((Smite.TestPoints.Count > 0) ? Vector3.Distance(Smite.TestPoints[0], settlePos) : (-1f));
				int slamsGot2 = ThrownImpact.Slams - slamsBefore3;
				// A sceptre throw must leave the raw slam counter exactly at its earlier value.
				T1700Check(ok3 && Smite.TestPoints.Count >= 1 && smpAt >= 0f && smpAt < 4f && ThrownImpact.Slams == slamsBefore3, $"thrown Sceptre of the Pious: smites {Smite.TestPoints.Count} (expected >= 1), first {smpAt:0.0} m from the point (expected < 4), slams {slamsGot2} (expected 0), Greyling lost {dmg2:0.#}", ref bad);
				p.GetInventory().RemoveItem(scept);
			}
		}
		finally
		{
			foreach (GameObject go in made)
			{
				if (go != null)
				{
					// A valid network view needs ownership claimed before ZNetScene destroys the
					// object; anything else goes through Unity's Destroy.
					ZNetView nview = go.GetComponent<ZNetView>();
					if (nview != null && nview.IsValid())
					{
						nview.ClaimOwnership();
						ZNetScene.instance.Destroy(go);
					}
					else
					{
						UnityEngine.Object.Destroy(go);
					}
				}
			}
			// Also removes stray club or sceptre projectiles, such as bounced copies, but only
			// those with a valid network view.
			foreach (Projectile leftover in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
			{
				if (leftover != null && leftover.m_weapon != null && (leftover.m_weapon.m_shared.m_skillType == Skills.SkillType.Clubs || Sceptres.Is(leftover.m_weapon)))
				{
					ZNetView projView = leftover.GetComponent<ZNetView>();
					if (projView != null && projView.IsValid())
					{
						projView.ClaimOwnership();
						ZNetScene.instance.Destroy(leftover.gameObject);
					}
				}
			}
			Rows(Array.Empty<Mod>());
		}
		// The early exits above print their own count and never reach these lines.
		Line($"  t1700: {((bad == 0) ? "OK" : $"{bad} problem(s)")}");
		Line("  errors: " + ErrStop());
	}

	private static IEnumerator T1915Step(Player p)
	{
		ErrStart();
		// Reset here and read at the end for the summary.
		acBad = 0;
		Clear(p);
		Rows(Array.Empty<Mod>());
		p.SetGodMode(true);
		yield return ToArena(p);
		HitData.DamageTypes fire = new HitData.DamageTypes
		{
			m_fire = 300f
		};
		Mod burnPct = AcFlat(Subject.Burning, 1f);
		Mod critNow = new Mod(Stat.CritChance, 1f, isEnabled: false)
		{
			Form = Form.Flat
		};
		// CritNoBonus is added only in the keystone pass; the burn and flat crit mods are present
		// in both passes.
		Mod critRoll = new Mod(Stat.CritNoBonus, 1f, isEnabled: false);
		// Four passes: a Greydwarf, then a training dummy, each with the keystone off and then on.
		bool[] targets = new bool[2] { false, true };
		foreach (bool training in targets)
		{
			bool[] keystone = new bool[2] { false, true };
			foreach (bool on in keystone)
			{
				Rows(on ? new Mod[3] { burnPct, critNow, critRoll } : new Mod[2] { burnPct, critNow });
				yield return W(0.4f);
				Vector3 front = p.transform.forward;
				Character mob = null;
				if (training)
				{
					GameObject prefabTd = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
					if (prefabTd != null)
					{
						// The dummy's Character is looked up in its children, since it may sit
						// below the root.
						mob = UnityEngine.Object.Instantiate(prefabTd, p.transform.position + front * 3f, Quaternion.identity).GetComponentInChildren<Character>();
					}
				}
				else
				{
					mob = RcSpawn("Greydwarf", p.transform.position + front * 3f, -front);
				}
				yield return W(0.5f);
				if (mob == null)
				{
					Ac(cond: false, "t1915: no " + (training ? "training dummy" : "Greydwarf"));
				}
				else
				{
					float left = 0f;
					float g = 0f;
					bool burning = false;
					try
					{
						// Three identical hits of 300 fire each, with the player set as attacker.
						for (int i = 0; i < 3; i++)
						{
							HitData h = new HitData
							{
								m_skill = Skills.SkillType.Unarmed,
								m_point = mob.GetCenterPoint(),
								m_dir = front,
								m_damage = fire
							};
							h.SetAttacker(p);
							mob.Damage(h);
						}
						// These are read inside the try so they are taken before the finally
						// destroys the target.
						left = DamagingAilments.PacketsLeft(mob, Subject.Burning);
						g = AilmentGauges.Level(mob, AilmentGauges.Kind.Ignite);
						burning = mob.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectBurning) != null;
					}
					finally
					{
						ZNetScene.instance.Destroy(mob.gameObject);
					}
					// Passes only when burn packets remain and the burning status is present; the
					// gauge is shown as a percent, so 0.42 prints as 42%.
					Ac(left > 0f && burning, $"t1915 {(training ? "training dummy" : "Greydwarf")}, keystone {on}: 3 sure-ignite fire hits - burning {left:0.#} to come, status {burning}, flammability {g * 100f:0}%");
					yield return W(0.2f);
				}
			}
		}
		Clear(p);
		Rows(Array.Empty<Mod>());
		Line("  t1915: " + ((acBad == 0) ? "OK" : $"{acBad} FAIL(s)") + "; errors: " + ErrStop());
	}

	private static IEnumerator T2184Step(Player p)
	{
		ErrStart();
		exBad = 0;
		Clear(p);
		Rows(Array.Empty<Mod>());
		p.SetGodMode(true);
		yield return ToArena(p);
		// Falls back to a wooden shield if the buckler cannot be given.
		ItemDrop.ItemData shield = GiveRaw(p, "ShieldBronzeBuckler") ?? GiveRaw(p, "ShieldWood");
		if (shield != null)
		{
			p.EquipItem(shield, true);
		}
		yield return W(1f);
		Character mob = RcSpawn("Boar", p.transform.position + p.transform.forward * 2f, -p.transform.forward);
		yield return W(0.8f);
		if (shield == null || mob == null)
		{
			Ex(cond: false, "no shield or boar");
			Clear(p);
			if (mob != null) ZNetScene.instance.Destroy(mob.gameObject);
			Line("  t2184: " + ((exBad == 0) ? "OK" : $"{exBad} FAIL(s)") + "; errors: " + ErrStop());
			yield break;
		}
		MonsterAI ai = mob.GetComponent<MonsterAI>();
		if (ai != null)
		{
			// Turning off the AI keeps the boar in place for the rams.
			ai.enabled = false;
		}
		mob.SetMaxHealth(100000f);
		mob.SetHealth(100000f);
		p.SetGodMode(false);
		// From how they are read, index 0 is player stamina spent, 1 is stagger on the player, 2
		// is stagger on the enemy and 3 is the ram cost; the first pass runs with no mods and the
		// second with MasteryStaggerres2.
		float[] vWith = new float[4];
		float[] vWithout = new float[4];
		float enemyStagger = 0f;
		Rows(Array.Empty<Mod>());
		yield return W(ArenaBumpsMax);
		yield return VsRam(vWith);
		enemyStagger += vWith[2];
		Rows(new Mod[1]
		{
			new Mod(Stat.MasteryStaggerres2, 1f, isEnabled: false)
		});
		yield return W(ArenaBumpsMax);
		yield return VsRam(vWithout);
		enemyStagger += vWithout[2];
		// A tolerance of 0.75 lets 10.2 against 10.8 pass and 10.2 against 11.0 fail.
		Ex(Mathf.Abs(vWithout[0] - vWith[0]) < 0.75f, $"one ram: stamina spent without the mastery {vWith[0]:0.##} (ram cost {vWith[3]:0.##}), with Shift the Footing {vWithout[0]:0.##} (expected the same)");
		Ex(vWithout[1] <= 0.01f && vWith[1] <= 0.01f, $"the ram builds no stagger on the player: with the mastery {vWithout[1]:0.##}, without {vWith[1]:0.##} (expected 0)");
		Ex(enemyStagger > 0f, $"the ram builds stagger on the enemy: {enemyStagger:0.#}");
		Rows(Array.Empty<Mod>());
		yield return W(ArenaBumpsMax);
		// The control block must show the mastery working at all, by leaving over 0.5 more stamina
		// with it.
		float staminaWithout = BlockProbe();
		yield return null;
		yield return W(0.4f);
		Rows(new Mod[1]
		{
			new Mod(Stat.MasteryStaggerres2, 1f, isEnabled: false)
		});
		yield return W(ArenaBumpsMax);
		float staminaWith = BlockProbe();
		yield return null;
		yield return W(0.4f);
		Ex(staminaWith > staminaWithout + 0.5f, $"control, a real blocked hit: stamina {staminaWithout:0.##} without the mastery, {staminaWith:0.##} with (expected more with it)");
		// Clears blocking and restores god mode before cleanup.
		p.m_blocking = false;
		p.SetGodMode(true);
		Clear(p);
		Rows(Array.Empty<Mod>());
		ZNetScene.instance.Destroy(mob.gameObject);
		Line("  t2184: " + ((exBad == 0) ? "OK" : $"{exBad} FAIL(s)") + "; errors: " + ErrStop());
	}
}
