/*
 * Filters ailment buildup and status effects reaching the local player: Incoming scales a gauge
 * refill by immunity, capped ailment resistance and an energy-shield barrier, KindOfStatus maps
 * vanilla status hashes to gauge kinds, and a prefix on SEMan.AddStatusEffect refuses those
 * effects outright when the player is immune. For bleed with the MasteryAilmentres2 stat,
 * resistance is not applied to the amount; it is parked in carefulCut and spent by WoundSeconds to
 * shorten the wound instead, so the shortening happens only when WoundSeconds follows Incoming for
 * the same wound.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class AilmentOps
{
	/// <summary>
	/// Upper clamp on ailment resistance, so at least a quarter of any refill still lands.
	/// </summary>
	public const float AilmentResistCap = 0.75f;

	/// <summary>
	/// Resistance handed from Incoming to the next WoundSeconds call; 0 means none pending.
	/// </summary>
	private static float carefulCut;

	/// <summary>
	/// Reads SEMan's private character field to learn whose effects are being added.
	/// </summary>
	private static readonly AccessTools.FieldRef<SEMan, Character> seOwner =
		AccessTools.FieldRefAccess<SEMan, Character>("m_character");

	/// <summary>Which status effect a hash belongs to - only those four have gauges to refuse.</summary>
	private static AilmentGauges.Kind? KindOfStatus(int hash)
	{
		if (hash == SEMan.s_statusEffectBurning) return AilmentGauges.Kind.Ignite;
		if (hash == SEMan.s_statusEffectPoison) return AilmentGauges.Kind.Poison;
		if (hash == SEMan.s_statusEffectFrost) return AilmentGauges.Kind.Chill;
		if (hash == SEMan.s_statusEffectLightning) return AilmentGauges.Kind.Shock;
		// Bleed has no vanilla status hash here, so the status prefix never refuses a bleed.
		return null;
	}

	/// <summary>
	/// What a hit's damage does to stop an ailment, at the refill's front door.
	///
	/// <para>
	/// Immunity decides no (the <c>Give</c> path is airtight already - this is
	/// for what reaches a gauge without going through it). Resist and barrier
	/// rescale what is coming, and the barrier is spent for what it denies:
	/// the surplus exactly, never more.
	/// </para>
	/// </summary>
	public static float Incoming(Character target, AilmentGauges.Kind kind, float add, float dealt)
	{
		// Anyone but the local player, and non-positive refills, pass through unchanged.
		if (target == null || target != Player.m_localPlayer || add <= 0f) return add;
		if (Immune(target, kind)) return 0f;

		StatSet s = S;
		if (s == null) return add;
		// Example: a resistance of 0.9 is clamped to 0.75, so a refill of 40 becomes 10.
		float resist = Mathf.Clamp(s.Get(Stat.AilmentResistPct, Subjects.Of(GaugeChip(kind), Subject.Ailment)), 0f, AilmentResistCap);

		if (resist > 0f)
		{
			// Careful Cut books the cut where it lands (Add, after Give) - resisting here too would book less than it cost
			if (kind == AilmentGauges.Kind.Bleed && s.Has(Stat.MasteryAilmentres2)) carefulCut = resist;
			else add *= 1f - resist;
		}

		// Read before this refill's own damage was taken, so the drain cannot
		// empty it first - what had not fallen when the hit landed is what the
		// barrier sees, and Mind Over Body after does not turn the affliction back off.
		if (s.Has(Stat.MasteryAilmentres1) && Ailments.ShieldWasFull && EnergyShield.Current > 0f)
		{
			float share = Tunables.Of("barrier.share");
			float cost = dealt * share * Tunables.Of("barrier.cost");
			// Spare is the fraction of the barrier cost the shield can pay. Example: dealt 100,
			// share 0.4, cost factor 0.5 gives cost 20; shield 10 gives spare 0.5, the shield
			// drops to 0 and add is scaled by 1 - 0.4 * 0.5 = 0.8.
			float spare = cost <= 0f ? 0f : Mathf.Min(1f, EnergyShield.Current / cost);

			EnergyShield.Current -= cost * spare;
			add *= 1f - share * spare;

			// The cue plays only when some shield was actually spent.
			if (spare > 0f) WaveFx.Local(WaveFx.Cue.KeepRune, target.GetCenterPoint(), Vector3.up, 0.5f);
		}
		return add;
	}

	/// <summary>The wound a careful cut resisted is shorter, not thinner - what it would have bled for, unspent.</summary>
	public static float WoundSeconds(Character target, float seconds)
	{
		// Only the local player's wounds are shortened, and only while a careful cut is pending.
		if (target != Player.m_localPlayer || carefulCut <= 0f) return seconds;
		// Example: a 6 s wound with 0.3 pending lasts 4.2 s; the result never drops below 0.5 s.
		float s = Mathf.Max(0.5f, seconds * (1f - carefulCut));
		// Cleared after one use so the next wound is not shortened by a stale value.
		carefulCut = 0f;
		return s;
	}

	/// <summary>
	/// Refusing at the front door: an immune player's status effect does not
	/// require a gauge - a resisted strike still lights fire, and a freeze does
	/// not go out because the Frost gauge held nothing. Returning null from the
	/// add means exactly that, and refresh/stack behaviour underneath is the
	/// game's own, untouched - a refused SE produces no callback at all.
	/// </summary>
	[HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
	private static class ImmuneStatus
	{
		private static bool Prefix(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
		{
			// A null effect is left to vanilla.
			if (statusEffect == null) return true;

			Character c = seOwner.Invoke(__instance);
			if (c == null || c != Player.m_localPlayer) return true;

			AilmentGauges.Kind? kind = KindOfStatus(statusEffect.NameHash());
			// Only the four mapped kinds are refused, and only when the player is immune to that
			// kind.
			if (kind == null || !Immune(c, kind.Value)) return true;

			// Skipping the original with a null result means no effect instance is created at all.
			__result = null;
			return false;
		}
	}
}
