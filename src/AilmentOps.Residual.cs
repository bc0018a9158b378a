/*
 * Shortens burning, poison, frost and lightning status effects on the local player in proportion
 * to how far their matching resistance exceeds a threshold, once the MasteryResists1 stat is held.
 * A postfix on SEMan.AddStatusEffect multiplies the returned effect's m_ttl by a floored factor,
 * records the resulting ttl in a weak table keyed by the effect instance, and asks
 * Ailments.Respread to redistribute the gauge over the new length. A later add that leaves the
 * recorded ttl unchanged is skipped, so one instance is not shortened twice.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class AilmentOps
{
	/// <summary>Ticks the human way, off the rate the ailment was prepared from.</summary>
	private sealed class Scaled { public float Ttl; }
	/// <summary>
	/// Keyed by the effect instance and holding the ttl it was scaled to; entries go when the
	/// effect is collected.
	/// </summary>
	private static readonly ConditionalWeakTable<StatusEffect, Scaled> scaled = new ConditionalWeakTable<StatusEffect, Scaled>();

	/// <summary>
	/// A resist is a rate, not a stop: vanilla's flat per-tick damage divides
	/// away against a human's pool, so resistance above the floor shortens the
	/// ailment instead - fewer ticks, the same rate - and a human who resists
	/// at all is guaranteed some. Prepared once, when the ailment is added:
	/// every later add prepares from the instance's own base (DoT.cs) and is
	/// scaled here again; the mark stops even a set-to-same ttl re-entering.
	///
	/// <para>
	/// Burning is the visible case, but the ailments the local player resists
	/// are not that narrow: the poison tick already wears
	/// <c>ElementalResistance</c>, while the chill freeze and lightning shock
	/// (when the DoT knobs make them damaging) wear no per-element resistance
	/// at all, so a resisted player took them at full value and ignited
	/// dummies burned for what looked like less because eight ticks had become
	/// ten. One rule for the four: resisted players still burn, it only takes
	/// them longer.
	/// </para>
	/// </summary>
	[HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
	private static class Residual
	{
		private static void Postfix(SEMan __instance, StatusEffect __result)
		{
			// Refused adds return null and are ignored; effects on anyone but the local player are
			// never scaled.
			if (__result == null || __instance.m_character != Player.m_localPlayer) return;

			Scaled done;
			// Approximately tolerates float noise when the ttl is compared with the recorded
			// value.
			if (scaled.TryGetValue(__result, out done) && Mathf.Approximately(done.Ttl, __result.m_ttl)) return;

			int h = __result.NameHash();
			StatSet s = S;
			if (s == null || !s.Has(Stat.MasteryResists1)) return;

			Subject chip;
			float own;
			if (h == SEMan.s_statusEffectBurning)
			{
				chip = Subject.Fire;
				own = s.Get(Stat.FireResistPct);
			}
			else if (h == SEMan.s_statusEffectPoison)
			{
				chip = Subject.Poison;
				own = s.Get(Stat.PoisonResistPct);
			}
			else if (h == SEMan.s_statusEffectFrost)
			{
				chip = Subject.Frost;
				own = s.Get(Stat.FrostResistPct);
			}
			else if (h == SEMan.s_statusEffectLightning)
			{
				chip = Subject.Lightning;
				own = s.Get(Stat.LightningResistPct);
			}
			else return;

			// Own stat resistance plus the vanilla resistance for the same element is passed in,
			// and only the part Resistances.Over reports above its threshold counts.
			float over = Resistances.Over(s, chip, own + VanillaResists.Read(Player.m_localPlayer).Of(chip));
			if (over <= 0f) return;

			// Example with a floor of 0.4 and 0.01 per point: over 30 gives max(0.4, 0.7) = 0.7;
			// over 80 would give 0.2 and is held at 0.4.
			float factor = Mathf.Max(Tunables.Of("residual.floor"), 1f - over * Tunables.Of("residual.per-point"));

			// Prepare(StatusEffect) advances from this, so later adds scale from here, not the base again
			__result.m_ttl *= factor;

			scaled.Remove(__result);
			// Remove then Add, since Add throws on an existing key; the stored ttl is the scaled
			// one.
			scaled.Add(__result, new Scaled { Ttl = __result.m_ttl });

			// Called after the ttl change so the gauge is spread over the shortened length.
			Ailments.Respread(__result); // the gauge tracks the ticks actually taken, so Convert and the glow can never owe drain the ticks never carry
		}
	}
}
