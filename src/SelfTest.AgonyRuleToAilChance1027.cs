/*
 * Self-test coroutines that check the critical-only ailment rule, immobilize behaviour and ailment
 * chances against spawned Greydwarf dummies. Each test sets modifier rows with Rows, waits with W
 * so the stats can settle, then reads Progress.Current.Stats or strikes a dummy and records pass
 * or fail with Agony. The case helpers write their measurements into a caller's array slot,
 * because an iterator cannot return a value. Each spawned dummy is destroyed in a finally block,
 * and the tests shown end with a bare Rows() call.
 */
using BepInEx.Bootstrap;
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
	public static partial class SelfTest
	{
		/// <summary>
		/// Returns the first LootCatalog problem containing id, wrapped as " (text)", or an empty
		/// string when none matches, so it can be appended straight to a message.
		/// </summary>
		private static string Problem(string id)
		{
			string found = LootCatalog.Problems.FirstOrDefault(x => x.Contains(id));
			if (found == null) return "";
			return " (" + found + ")";
		}

		/// <summary>
		/// An affix counts as closed when TierNames reserves its tier or the tier is literally
		/// "T0".
		/// </summary>
		private static bool Closed(GearEnvelope.Affix a)
			=> TierNames.Reserved(a.Tier) || a.Tier == "T0";

		private static IEnumerator AgonyRule(Player p)
		{
			// The three Rule calls check the expected outputs: no crit with the first two flags
			// set gives blocked and ×1; a crit gives no block and the supplied ×2.5; no flags at
			// all gives no block and ×1.
			CritAilments.Rule(true, true, false, 2f, out bool block, out float dot);
			Agony(block && dot == 1f, $"non-crit under the keystone: blocked {block}, dot ×{dot}");
			CritAilments.Rule(true, true, true, 2.5f, out block, out dot);
			Agony(!block && Mathf.Approximately(dot, 2.5f), $"crit under the keystone: blocked {block}, dot ×{dot} (expected ×2.5)");
			CritAilments.Rule(false, false, false, 2f, out block, out dot);
			Agony(!block && dot == 1f, $"no flags: blocked {block}, dot ×{dot}");
			Rows(new Mod(Stat.OnlyCritsAfflict, 1f));
			// Waits so the OnlyCritsAfflict row reaches Progress.Current.Stats before NonCritical
			// reads it.
			yield return W(0.3f);
			HitData flag = new HitData();
			CritAilments.NonCritical(flag, Progress.Current.Stats);
			ZPackage wire = new ZPackage();
			flag.Serialize(ref wire);
			// Rewinds the package so Deserialize reads from the first byte written, not from the
			// end.
			wire.SetPos(0);
			HitData sent = new HitData();
			sent.Deserialize(ref wire);
			Agony(CritAilments.Blocked(sent) && CritAilments.Blocked(flag.Clone()),
				$"blocked mark survives serialization {CritAilments.Blocked(sent)} and Clone {CritAilments.Blocked(flag.Clone())}");
			// Control case: a hit that was never marked must deserialize as not blocked with a dot
			// factor of 1.
			HitData clean = new HitData();
			wire = new ZPackage();
			clean.Serialize(ref wire);
			wire.SetPos(0);
			HitData plain = new HitData();
			plain.Deserialize(ref wire);
			Agony(!CritAilments.Blocked(plain) && CritAilments.DotFactor(plain) == 1f, "a hit without the trailer is untouched");
			Rows();
		}

		/// <summary>
		/// Writes its result into into[i]; if the spawn fails the slot is default, so Ok is false
		/// and callers' checks fail.
		/// </summary>
		private static IEnumerator AgonyCase(Player p, AgonyResult[] into, int i, Skills.SkillType skill, params Mod[] rows)
		{
			Rows(rows);
			yield return W(0.4f);
			Vector3 fwd = p.transform.forward;
			Character dummy = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
			if (dummy == null) { into[i] = default; yield break; }
			// 3000 health keeps the 60 fire plus 60 frost hit from killing the dummy, so HpLoss
			// and the ailment gauges can still be read.
			dummy.SetMaxHealth(3000f);
			dummy.SetHealth(3000f);
			Calm(new List<Character> { dummy });
			yield return W(0.3f);
			// The finally destroys the dummy even when reading a gauge throws, so no spawned dummy
			// is left behind.
			try
			{
				float hp = dummy.GetHealth();
				HitData.DamageTypes big = new HitData.DamageTypes { m_fire = 60f, m_frost = 60f };
				HitData hit = new HitData
				{
					m_skill = skill, m_point = dummy.GetCenterPoint(), m_dir = fwd,
					m_damage = big
				};
				hit.SetAttacker(p);
				dummy.Damage(hit);
				into[i] = new AgonyResult
				{
					Ok = true, HpLoss = hp - dummy.GetHealth(),
					Burn = DamagingAilments.PacketsLeft(dummy, Subject.Burning),
					Ignite = AilmentGauges.Level(dummy, AilmentGauges.Kind.Ignite),
					Chill = AilmentGauges.Level(dummy, AilmentGauges.Kind.Chill),
					Immobilized = dummy.GetSEMan().HaveStatusEffect(Immobilize.Hash),
				};
			}
			finally { ZNetScene.instance.Destroy(dummy.gameObject); }
			yield return W(0.2f);
		}

		private static IEnumerator AgonyImmobilize(Player p)
		{
			// A crit chance of -1 keeps the hit non-critical, so only the keystone rows decide
			// whether ailments may apply.
			Mod nonCrit = new Mod(Stat.CritChance, -1f);
			List<Mod> rows = new List<Mod>
			{
				new Mod(Stat.CritNoBonus, 1f), new Mod(Stat.CritMultiplierAsDot, 1f), new Mod(Stat.OnlyCritsAfflict, 1f),
				nonCrit, new Mod(Stat.ImmobilizeChance, 1f)
			};
			AgonyResult[] r = new AgonyResult[1];
			// Snapshot of the global counter; success counts either the status on the dummy or any
			// rise in Applied.
			int before = Immobilize.Applied;
			yield return AgonyCase(p, r, 0, rows.ToArray());
			Agony(r[0].Ok && (r[0].Immobilized || Immobilize.Applied > before) && r[0].Burn == 0f && r[0].Chill == 0f,
				$"keystone non-crit with 100% immobilize chance: immobilized {r[0].Immobilized} (applied {Immobilize.Applied - before}), burn {r[0].Burn:0.#}, chill {r[0].Chill:0.##}");
			Rows();
			yield return W(0.3f);
			float baseDur = Immobilize.Duration(Progress.Current.Stats);
			float baseChance = Immobilize.ChanceFor(null, false, Progress.Current.Stats, Subjects.None);
			// Generic ailment duration, status duration and ailment-scoped duration at +100% each
			// are expected to leave immobilize duration unchanged.
			Rows(new Mod(Stat.AilmentDurationPct, 1f) { Form = Form.Inc }, new Mod(Stat.StatusDurationPct, 1f) { Form = Form.Inc },
				new Mod(Stat.AilmentDurationPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Ailment } });
			yield return W(0.3f);
			float more = Immobilize.Duration(Progress.Current.Stats);
			Agony(Mathf.Abs(more - baseDur) < 0.001f,
				$"+100% ailment duration, ailment and buff duration, ailment-chip duration: immobilize {baseDur:0.##} s -> {more:0.##} s (unchanged)");
			// Duration scoped to Immobilize must raise it above 1.5× the base, for example 2 s to
			// more than 3 s.
			Rows(new Mod(Stat.AilmentDurationPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.Immobilize } });
			yield return W(0.3f);
			float own = Immobilize.Duration(Progress.Current.Stats);
			Agony(own > baseDur * 1.5f, $"+100% immobilize duration (its own chip) still works: {baseDur:0.##} s -> {own:0.##} s");
			// The 20% chance with +50% generic and ailment-scoped build-up must stay at 0.2; the
			// Immobilize-scoped row below must give 0.2 × 1.5 = 0.3.
			Rows(new Mod(Stat.ImmobilizeChance, 0.2f), new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc },
				new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Ailment } });
			yield return W(0.3f);
			float ailChance = Immobilize.ChanceFor(null, false, Progress.Current.Stats, Subjects.None);
			Rows(new Mod(Stat.ImmobilizeChance, 0.2f), new Mod(Stat.AilmentBuildPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Immobilize } });
			yield return W(0.3f);
			float chip = Immobilize.ChanceFor(null, false, Progress.Current.Stats, Subjects.None);
			Agony(Mathf.Abs(ailChance - 0.2f) < 0.001f && Mathf.Abs(chip - 0.3f) < 0.001f,
				$"ailment build-up leaves immobilize chance at 20%: {ailChance * 100f:0.#}%; immobilize build-up +50% -> {chip * 100f:0.#}% (expected 30), base {baseChance * 100f:0.#}%");
			Rows();
		}

		/// <summary>
		/// Resets acBad and error capture, enables god mode, runs both checks inside Safe, then
		/// prints the summary; for example acBad 2 prints "2 FAIL(s)".
		/// </summary>
		private static IEnumerator AilChance1027Step(Player p)
		{
			ErrStart();
			acBad = 0;
			Clear(p);
			Rows();
			p.SetGodMode(true);
			yield return ToArena(p);
			yield return Safe("bleeding and poison by chance", AcChance(p));
			yield return Safe("flammability, tar and conductivity", AcLayers(p));
			Clear(p);
			Rows();
			Line("  ailchance1027: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
		}

		private static IEnumerator AcCase(Player p, AcResult[] into, int i, HitData.DamageTypes dmg, int hits, bool tar = false, params Mod[] rows)
		{
			// Copies the caller's rows and appends CritNoBonus; two rows become an array of three
			// with CritNoBonus last.
			Mod[] all = new Mod[rows.Length + 1];
			rows.CopyTo(all, 0);
			all[rows.Length] = new Mod(Stat.CritNoBonus, 1f);
			Rows(all);
			yield return W(0.4f);
			Vector3 fwd = p.transform.forward;
			Character dummy = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
			if (dummy == null) { into[i] = default; yield break; }
			dummy.SetMaxHealth(3000f);
			dummy.SetHealth(3000f);
			Calm(new List<Character> { dummy });
			// Clears the dummy's damage modifiers so the measured ailments come from the raw
			// damage types passed in.
			dummy.m_damageModifiers = default;
			yield return W(0.3f);
			try
			{
				// Tar is added before any hit, so every hit lands on an already tarred dummy.
				if (tar)
					dummy.GetSEMan().AddStatusEffect(SEMan.s_statusEffectTared, true);
				for (int n = 0; n < hits; n++)
				{
					// Health is topped up before every hit, so a large hits count cannot kill the
					// dummy partway through.
					dummy.SetHealth(3000f);
					HitData hit = new HitData
					{
						m_skill = Skills.SkillType.Unarmed, m_point = dummy.GetCenterPoint(), m_dir = fwd,
						m_damage = dmg
					};
					hit.SetAttacker(p);
					dummy.Damage(hit);
				}
				into[i] = new AcResult
				{
					Ok = true,
					Bleed = Combat.BleedLeft(dummy),
					PoisonLeft = DamagingAilments.PacketsLeft(dummy, Subject.Poisoning),
					Poisons = DamagingAilments.Count(dummy, Subject.Poisoning, -1L),
					Ignite = AilmentGauges.Level(dummy, AilmentGauges.Kind.Ignite),
					Roll = AilmentGauges.RollChance(dummy, AilmentGauges.Kind.Ignite),
					Shock = AilmentGauges.Level(dummy, AilmentGauges.Kind.Shock),
					Shocked = ShockAilment.Current(dummy),
					Burn = DamagingAilments.PacketsLeft(dummy, Subject.Burning),
				};
			}
			finally { ZNetScene.instance.Destroy(dummy.gameObject); }
			yield return W(0.2f);
		}

		/// <summary>
		/// Builds a flat ailment build-up row scoped to the single subject ail.
		/// </summary>
		private static Mod AcFlat(Subject ail, float v)
			=> new Mod(Stat.AilmentBuildPct, v) { Form = Form.Flat, Overs = new[] { ail } };
	}
}
