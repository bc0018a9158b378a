/*
 * Tracks burning and poison put on creatures by players, as packets in one shared list that the
 * creature's owner keeps. Apply works out a packet's damage per second and duration from the hit
 * and the player's bonuses. Add places it under the stacking limit and makes the game's status
 * effect carry it. Step, called repeatedly, moves every packet's time forward, pays what it owes
 * about once a second through the game's damage path, and ends the status effect once nothing is
 * left. Part of a burn's fire can be dealt as spirit, both in these packets and in local burning
 * hits passed to Character.Damage.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static PassiveTree.Ailments;

namespace PassiveTree;

// Ailments are damage over time. Burning and poison ride on the game's
// own status effect, which is kept alive as long as any packet of that
// kind is left on the creature. Each packet owes its damage second by
// second and pays it out through the game's own damage path.

public static class DamagingAilments
{
	/// <summary>
	/// Counts burning hits whose fire BurnAsSpirit has turned partly into spirit; only incremented
	/// here.
	/// </summary>
	public static int BurnsAsSpirit;

	/// <summary>
	/// Seconds between two payments of one packet; Add and Step set Next this far ahead.
	/// </summary>
	public const float Interval = 1f;

	// One ailment one player has put on one creature.
	public sealed class Packet
	{
		/// <summary>
		/// The creature it is on, matched by reference everywhere.
		/// </summary>
		public Character C;
		/// <summary>
		/// May be null; then the payment carries no attacker.
		/// </summary>
		public Player From;

		// Whose kills these are, whether From is still here to ask or not.
		public long FromId;
		/// <summary>
		/// Only Burning and Poisoning ever get packets through Apply.
		/// </summary>
		public Subject Kind;
		/// <summary>
		/// Damage per second, with the rate already applied by Faster.
		/// </summary>
		public float Dps;

		/// <summary>
		/// Seconds still to run; Accrue takes it down, past zero on the last step.
		/// </summary>
		public float Left;
		/// <summary>
		/// Damage accrued but not yet paid; Pay deals it and sets it to zero.
		/// </summary>
		public float Owed;

		// The last time this one was looked at.
		public float Last;

		// When it next pays what it owes.
		public float Next;

		// Whether part of a burn is dealt as spirit rather than fire.
		public bool Spirit;

		// The share of Dps that is spirit.
		public float SpiritShare;

		// What is still to be dealt: the seconds left plus what is owed.
		public float Remaining => Dps * Mathf.Max(0f, Left) + Owed;
	}

	/// <summary>
	/// The damage of the most recent payment, set just before it is applied.
	/// </summary>
	public static HitData.DamageTypes LastTick;

	/// <summary>
	/// Any kind other than poison or burning reads the bleeding tunables.
	/// </summary>
	static string Key(Subject kind) => kind == Subject.Poisoning ? "poison"
		: kind == Subject.Burning ? "burning" : "bleeding";

	// The part of the hit behind this ailment.
	//
	//   burning     ailment.burning.dps-share
	//   poison      ailment.poison.dps-share
	//   bleeding    ailment.bleeding.dps-share
	public static float Share(Subject kind) =>
		Tunables.Of("ailment." + Key(kind) + ".dps-share");

	// How long the ailment lasts at a hundred percent effect.
	//
	//   burning     ailment.burning.duration
	//   poison      ailment.poison.duration
	//   bleeding    ailment.bleeding.duration
	public static float BaseSeconds(Subject kind) =>
		Mathf.Max(0.1f, Tunables.Of("ailment." + Key(kind) + ".duration"));

	// How hard the ailment hits: (1 + inc) x more.
	public static float Magnitude(float inc, float more) => Mathf.Max(0f, 1f + inc) * Mathf.Max(0f, more);

	// How much one second deals: its part of the hit plus its flat damage,
	// times how hard it hits, plus the health part, all times the damage
	// over time multiplier. Anything that is not a number comes out as nothing.
	public static float Dps(float share, float reference, float flatTotal, float baseSeconds, float magnitude, float healthPart, float dot)
	{
		// The 0.1 floor keeps the divisions below finite.
		float seconds = Mathf.Max(0.1f, baseSeconds);
		// The hit part is per second, while flat and health are totals spread over the base
		// seconds. With share 0.5, reference 100, flat 20, base 4 s, magnitude 1.5, health 40 and
		// dot 1.2: (50 + 5) x 1.5 = 82.5, plus 10 is 92.5, x 1.2 = 111 per second.
		float v = ((Mathf.Max(0f, share) * Mathf.Max(0f, reference) + Mathf.Max(0f, flatTotal) / seconds)
			* Mathf.Max(0f, magnitude) + Mathf.Max(0f, healthPart) / seconds) * Mathf.Max(0f, dot);

		// Any NaN or infinity from the tunables or bonuses becomes zero instead of reaching the
		// packet.
		return float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
	}

	// Increased damage for this ailment.
	public static float Inc(Player from, Subject kind, HitData hit)
	{
		// All parts are added; the crit bonus counts for burning only.
		return ElementalBonuses.ReadInc(from, Stat.AilmentDamagePct, Subject.None)
			+ ElementalBonuses.ReadInc(from, Stat.AilmentDamagePct, kind)
			+ AilmentTargets.Read(from, Stat.AilmentDamagePct, kind, TargetState, false)
			+ CrossAilments.Read(hit, Stat.AilmentDamagePct, kind)
			+ (kind == Subject.Burning ? CritAilments.BurnInc(hit) : 0f);
	}
	
	// every ailment's and the ailment's own kind's, together
	public static float More(Player from, Subject kind) =>
		(1f + ElementalBonuses.ReadMore(from, Stat.AilmentDamagePct, Subject.None))
		* (1f + ElementalBonuses.ReadMore(from, Stat.AilmentDamagePct, kind));

	/// <summary>
	/// The sum is clamped at zero, so negative flat bonuses cannot make a packet heal.
	/// </summary>
	public static float Flat(Player from, Subject kind) =>
		Mathf.Max(0f, ElementalBonuses.ReadFlat(from, Stat.AilmentDamagePct, kind)
			+ ElementalBonuses.ReadFlat(from, Stat.AilmentDamagePct)
			+ AilmentTargets.Read(from, Stat.AilmentDamagePct, kind, TargetState, true));

	// How long one lasts
	public static float Seconds(Player from, Subject kind, HitData hit)
	{
		// These increases add up before EffectDuration turns them into one factor on the base
		// seconds.
		float effect = ElementalBonuses.Read(from, Stat.AilmentDurationPct)
			+ ElementalBonuses.Read(from, Stat.StatusDurationPct)
			+ ElementalBonuses.Read(from, Stat.AilmentDurationPct, kind)
			+ CrossAilments.Read(hit, Stat.AilmentDurationPct, kind);

		return BaseSeconds(kind) * EffectDuration.Factor(from, effect);
	}

	// How much faster the damage is dealt
	public static float Rate(Player from, Subject kind) =>
		Mathf.Max(0.1f, (1f + ElementalBonuses.ReadInc(from, Stat.DamageOverTimeSpeedPct, Subject.None) + ElementalBonuses.ReadInc(from, Stat.DamageOverTimeSpeedPct, kind))
			* Mathf.Max(0f, 1f + ElementalBonuses.ReadMore(from, Stat.DamageOverTimeSpeedPct, Subject.None))
			* Mathf.Max(0f, 1f + ElementalBonuses.ReadMore(from, Stat.DamageOverTimeSpeedPct, kind)));

	// The same damage in less time: dps x rate, seconds / rate
	public static void Faster(float rate, ref float dps, ref float seconds)
	{
		// The same floor as Rate, so the division never blows up.
		rate = Mathf.Max(0.1f, rate);
		// Total damage stays the same: 10 per second for 4 s at rate 2 becomes 20 per second for 2
		// s, 40 either way.
		dps = dps * rate;
		seconds = seconds / rate;
	}

	// How many poisons one player can keep on a creature, at least one
	public static int PoisonLimit(Player from) => Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("ailment.poison.base-limit")
		+ ElementalBonuses.Read(from, Stat.Limit) + ElementalBonuses.Read(from, Stat.Limit, Subject.Poisoning)));

	// The damage over time multiplier for this ailment
	public static float Dot(Player from, Subject kind)
	{
		// The local player is read from its Progress stats by damage type; anyone else by subject
		// through the player. Burning counts as spirit once any share of it converts.
		if (from != null && from == Player.m_localPlayer && Progress.Current?.Stats != null)
			return DotMultiplier.Of(Progress.Current.Stats, kind == Subject.Poisoning ? DotMultiplier.Context(DmgType.Poison, kind)
				: kind == Subject.Burning ? DotMultiplier.Context(IgniteAsSpirit(from) ? DmgType.Spirit : DmgType.Fire, kind) : Subjects.Of(Subject.Physical, kind));
		return DotMultiplier.Of(from, kind == Subject.Burning && IgniteAsSpirit(from) ? Subject.Spirit : DotMultiplier.TypeOf(kind));
	}

	/// <summary>
	/// True as soon as any share converts, even a small one.
	/// </summary>
	public static bool IgniteAsSpirit(Player from) => IgniteSpiritShare(from) > 0f;

	// The share of the burning dealt as spirit instead
	public static float IgniteSpiritShare(Player from) => from == null ? 0f
		: Mathf.Clamp01(ElementalBonuses.Read(from, Stat.Conversion, Subject.Burning, Subject.Spirit));

	// Turns the spirit share of a burning tick's fire into spirit
	public static void BurnAsSpirit(HitData hit, Player from)
	{
		// Only a burning hit with fire on it, from a player with a spirit share, changes.
		if (hit == null || hit.m_hitType != HitData.HitType.Burning || hit.m_damage.m_fire <= 0f ||
			!IgniteAsSpirit(from))
			return;

		ConvertBurn(ref hit.m_damage, from);

		BurnsAsSpirit++;
	}

	// Moves the spirit slice of the fire over to spirit, layering the
	// spirit bonuses on top of the fire ones it was already boosted by
	internal static void ConvertBurn(ref HitData.DamageTypes damage, Player from)
	{
		// With 100 fire and a share of 0.3 the slice is 30: fire drops to 70, and spirit gains 30
		// times the layered factor.
		float slice = damage.m_fire * IgniteSpiritShare(from);
		if (slice <= 0f)
			return;

		float fire = ElementalBonuses.Read(from, Stat.DamagePct, Subject.Fire) + ElementalBonuses.Read(from, Stat.DamagePct, Subject.Elemental);
		float spirit = ElementalBonuses.Read(from, Stat.DamagePct, Subject.Spirit);

		damage.m_spirit += slice * Effects.LayerOn(fire, spirit);
		damage.m_fire -= slice;
	}

	// Everything an ailment's damage per second is made of, worked out
	// once under the hit it is made under
	public static void Prepare(Subject kind, Character target, Player from, float reference, HitData hit,
		out float dps, out float seconds)
		=> Prepare(kind, target, from, reference, hit, false, out dps, out seconds, out _);

	// A burn with a spirit share is worked out as two parts, each against
	// the reference without the bonus the hit was already boosted by
	private static void Prepare(Subject kind, Character target, Player from, float reference, HitData hit,
		bool spiritSource, out float dps, out float seconds, out float spiritShare)
	{
		// Stays zero for poison, so only burning takes the split path.
		spiritShare = kind == Subject.Burning ? IgniteSpiritShare(from) : 0f;

		// percent max health for poison
		float health = kind == Subject.Poisoning && target != null ? EnemyDifficulty.BaseMaxHealth(target) * ElementalBonuses.Read(from, Stat.PoisonHealthPct) : 0f;
		float inc = Inc(from, kind, hit);
		float more = More(from, kind);
		float flat = Flat(from, kind);
		float share = Share(kind);
		float duration = BaseSeconds(kind);

		// The crit factor scales the damage over time multiplier for this packet only.
		float dot = Dot(from, kind) * CritAilments.DotFactor(hit);

		if (spiritShare <= 0f)
		{
			dps = Dps(share, reference, flat, duration, Magnitude(inc, more), health, dot);
		}
		else
		{
			float fire = ElementalBonuses.Read(from, Stat.DamagePct, Subject.Fire) + ElementalBonuses.Read(from, Stat.DamagePct, Subject.Elemental);
			float spirit = ElementalBonuses.Read(from, Stat.DamagePct, Subject.Spirit);

			// The type the hit's damage was boosted as: spirit when the source was spirit, else
			// fire.
			float source = spiritSource ? spirit : fire;
			// Without a hit the reference carries no bonus.
			float inherited = hit == null ? 0f : source;
			float[] carried;
			// When the crit hit recorded its own layers, that type's recorded bonus is used
			// instead.
			if (hit != null && CriticalHits.Layers(hit, out carried))
				inherited = carried[spiritSource ? (int)DmgType.Spirit : (int)DmgType.Fire];

			// Strips the bonus back out of the reference. With reference 120 and a fire bonus of
			// 0.2 the base is 100. A bonus of -1 or less gives zero rather than a division by zero
			// or a negative reference.
			float baseRef = inherited > -1f ? reference / (1f + inherited) : 0f;
			
			float Part(float types)
			{
				// Swaps the source bonus for this part's bonuses and keeps anything else the
				// layers held. With fire 0.2 and spirit 0.5 and no layers, the fire part gets 1.2
				// x 100 = 120 and the spirit part 1.7 x 100 = 170.
				float total = hit == null ? types : inherited + types - source;
				float thisRef = baseRef * Mathf.Max(0f, 1f + total);
				// Flat damage gets the same type bonuses, without the hit's.
				float thisFlat = flat * Mathf.Max(0f, 1f + types);
				return Dps(share, thisRef, thisFlat, duration, Magnitude(inc, more), 0f, dot);
			}

			float sp = spiritShare * Part(fire + spirit);
			// The fire part is boosted by fire alone, unless the source was spirit.
			dps = (1f - spiritShare) * Part(spiritSource ? fire + spirit : fire) + sp;
			
			// The share is worked out again as spirit's part of the final damage, so Pay splits
			// each payment to match. Faster scales both parts alike and leaves it valid.
			spiritShare = dps > 0f ? sp / dps : 0f;
		}

		seconds = Seconds(from, kind, hit);
		Faster(Rate(from, kind), ref dps, ref seconds);
	}

	// Puts a packet among those of the same creature, player and kind.
	// With a limit of one the stronger one wins; otherwise a full set
	// gives up its weakest to a new one with more left.
	public static DamagingAilments.Packet Place(List<Packet> all, Packet p, int limit)
	{
		// Empty packets are refused outright.
		if (p == null || p.Dps <= 0f || p.Left <= 0f)
			return null;

		// Despite its name this holds the match with the least Remaining, the one given up when
		// the set is full.
		Packet oldest = null;

		int count = 0;
		foreach (Packet it in all)
		{
			// Stacking counts only packets of the same creature, player id and kind.
			if (it.C != p.C || it.FromId != p.FromId || it.Kind != p.Kind)
				continue;

			count++;
			if (limit <= 1)
			{
				// With a limit of one the first match is overwritten unless the new one is weaker.
				// Its Owed and pay timing stay as they were.
				if (p.Dps < it.Dps)
					return null;

				it.Dps = p.Dps;
				it.Left = p.Left;
				it.From = p.From;
				it.Spirit = p.Spirit;
				it.SpiritShare = p.SpiritShare;
				return it;
			}

			if (oldest == null || it.Remaining < oldest.Remaining)
				oldest = it;
		}

		// Below the limit the new packet is simply added.
		if (count < Mathf.Max(1, limit))
		{
			all.Add(p);
			return p;
		}

		// A full set takes the new one only if it has strictly more to deal than the weakest; ties
		// are refused.
		if (oldest == null || p.Remaining <= oldest.Remaining)
			return null;

		// The replaced packet keeps its Owed, Last and Next.
		oldest.Dps = p.Dps;
		oldest.Left = p.Left;
		oldest.From = p.From;
		oldest.Spirit = p.Spirit;
		oldest.SpiritShare = p.SpiritShare;
		return oldest;
	}

	public static void Accrue(DamagingAilments.Packet p, float dt, float drain = 1f)
	{
		// Nothing accrues for a spent packet or when time has not moved.
		if (dt <= 0f || p.Left <= 0f) return;
		
		// Only the seconds actually left are owed: Dps 10, Left 0.5 and dt 1 owe 5, not 10.
		float due = p.Dps * Mathf.Min(dt, p.Left);
		p.Owed += due;
		
		// a drain above one makes the time run out faster
		p.Left -= dt * Mathf.Max(1f, drain);
	}

	/// <summary>
	/// Every kind but burning maps to the poison status effect.
	/// </summary>
	static int Hash(Subject kind) => kind == Subject.Burning
		? SEMan.s_statusEffectBurning : SEMan.s_statusEffectPoison;

	public static bool Apply(Subject kind, Character target, Player from, float reference, HitData hit, short variant = -1)
		=> Apply(kind, target, from, reference, hit, variant, false);

	internal static bool Apply(Subject kind, Character target, Player from, float reference, HitData hit, short variant, bool spiritSource)
	{
		// Bleeding and other kinds are refused here, as are dead targets and hits with no damage.
		if (target == null || target.IsDead() || reference <= 0f || kind != Subject.Burning && kind != Subject.Poisoning)
			return false;

		Prepare(kind, target, from, reference, hit, spiritSource, out float dps, out float seconds, out float spiritShare);
		// Burning always stacks as one per player; poison uses the player's limit.
		bool ok = Add(kind, target, from, dps, seconds, kind == Subject.Poisoning ? PoisonLimit(from) : 1, variant,
			-1L, spiritShare);
		if (ok)
			foreach (Action<Subject, Character, Player> a in Applied) a(kind, target, from);

		return ok;
	}

	/// <summary>
	/// Adds to the given set without clearing it.
	/// </summary>
	public static void Creatures(HashSet<Character> into)
	{
		foreach (Packet p in packets)
			if (p.C != null)
				into.Add(p.C);
	}

	/// <summary>
	/// Adds to the given list without clearing it, across all players.
	/// </summary>
	public static void Collect(Character c, Subject kind, List<Packet> into)
	{
		if (c == null || into == null)
			return;

		foreach (Packet p in packets)
			if (p.C == c && p.Kind == kind)
				into.Add(p);
	}

	// A total amount of damage, spread over the ailment's base duration,
	// through the same packets every other ailment is made of.
	public static bool Give(Subject kind, Character target, Player from, float total)
	{
		// No bonuses, rate or multiplier apply; with 60 over a 4 s base this is 15 per second for
		// 4 s.
		if (target == null || total <= 0f)
			return false;

		float seconds = BaseSeconds(kind);
		// A null share lets Add use the player's own spirit share for burning.
		return Add(kind, target, from, total / seconds, seconds,
			kind == Subject.Poisoning ? PoisonLimit(from) : 1, -1, -1L, null);
	}

	// The same, credited to the given player id.
	public static bool GiveFrom(Subject kind, Character target, Player from, long fromId, float total)
	{
		if (target == null || total <= 0f)
			return false;

		float seconds = BaseSeconds(kind);
		return Add(kind, target, from, total / seconds, seconds,
			kind == Subject.Poisoning ? PoisonLimit(from) : 1, -1, fromId, null);
	}

	// Whose packet has the most left on this creature.
	public static long MainOwner(Character c, Subject kind, out float left)
	{
		// Returns 0 with left 0 when no packet is found; on a tie the first one found wins.
		long owner = 0L;
		left = 0f;
		foreach (Packet p in packets)
			if (p.C == c && p.Kind == kind && p.Remaining > left)
			{
				left = p.Remaining;
				owner = p.FromId;
			}

		return owner;
	}

	// Places a new packet and makes sure the game's status effect carries it.
	// Only the creature's owner keeps packets.
	static bool Add(Subject kind, Character target, Player from, float dps, float seconds, int limit, short variant,
		long fromId = -1L, float? spiritShare = null)
	{
		// Other clients never keep packets, so damage is dealt once, by the owner.
		if (target.m_nview == null || !target.m_nview.IsValid() || !target.m_nview.IsOwner())
			return false;
		
		if (dps <= 0f || seconds <= 0f)
			return false;
		
		SEMan sem = target.GetSEMan();
		if (sem == null)
			return false;

		// No carrier left means the old packets are stale.
		int hash = Hash(kind);
		// Drops what is left of packets whose carrier effect has already ended.
		if (sem.GetStatusEffect(hash) == null)
			Drop(target, kind);

		// The player id is the given one, else the player's, else zero.
		Packet test = new()
		{
			C = target,
			From = from,
			FromId = fromId >= 0L ? fromId : from != null ? from.GetPlayerID() : 0L,
			Kind = kind, Dps = dps, Left = seconds,
			Last = Time.time, Next = Time.time + Interval,
			// only burning has a spirit share
			SpiritShare = kind == Subject.Burning ? spiritShare ?? IgniteSpiritShare(from) : 0f,
		};
		// Only a share above zero marks the packet as a spirit burn.
		test.Spirit = test.SpiritShare > 0f;

		Packet p = Place(packets, test, limit);
		if (p == null)
			return false;

		// A spirit burn shows as spirit flames whatever variant was asked for.
		Carry(target, kind, p.Spirit ? Oils.SpiritFlameVariant() : variant);

		// The message is built only by the callback, from the packed values.
		DebugBus.Emit(DebugBus.Channel.Ailments, (target, kind, dps, seconds),
			x => $"{Localization.instance.Localize(x.target.m_name)}: " +
				$"{(x.kind == Subject.Burning ? "burning" : "poison")} {x.dps:0.#}/s for {x.seconds:0.#} s");
		return true;
	}

	// What the game's own effect has left to deal.
	static readonly AccessTools.FieldRef<SE_Burning, float> fireLeft =
		AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
	/// <summary>
	/// Harmony field refs read the private amounts the game's effects still have to deal.
	/// </summary>
	static readonly AccessTools.FieldRef<SE_Poison, float> poisonLeft =
		AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");
	
	static float VanillaLeft(StatusEffect se) =>
		se is SE_Burning burning ? fireLeft(burning) : se is SE_Poison poison ? poisonLeft(poison) : 0f;

	// Makes sure the creature has the status effect and that it lasts
	// at least as long as the longest packet.
	static void Carry(Character c, Subject kind, short variant)
	{
		// Reuses an existing effect, so its variant is only chosen when it is created.
		StatusEffect se = c.GetSEMan().GetStatusEffect(Hash(kind));
		if (se == null)
		{
			short v = variant >= 0 ? variant : Oils.VariantFor(kind == Subject.Burning ? HitData.DamageType.Fire : HitData.DamageType.Poison);
			se = AilmentGauges.Carrier(c, Hash(kind), v);
		}
		if (se == null)
			return;

		if (kind == Subject.Burning)
			RefreshFlame(c, se);
	
		float left = 0f;
		foreach (Packet p in packets)
			if (p.C == c && p.Kind == kind)
				left = Mathf.Max(left, p.Left);
		
		// Only ever extends the effect. With ttl 5 and 3 s gone, 2 s remain; a packet with 4 s
		// left sets ttl to 7.
		float remaining = Mathf.Max(0f, se.m_ttl - se.GetDuration());
		if (left > remaining)
			se.m_ttl = se.GetDuration() + left;
	}

	// Shows the burning as spirit flames while any spirit burn is on the
	// creature, and as fire again once none is.
	internal static void RefreshFlame(Character c, StatusEffect status)
	{
		// The creature's own spirit keystone counts as well as any live spirit packet on it.
		bool spirit = Keystones.OwnSpirit(c);
		if (!spirit)
			foreach (Packet p in packets)
				if (p.C == c && p.Spirit && p.Left > 0f)
				{
					spirit = true;
					break;
				}
	
		StatusEffect s = ObjectDB.instance?.GetStatusEffect(SEMan.s_statusEffectSpirit);
		// Without spirit, the flame is changed back only if it currently shows the spirit effects.
		if (s == null || !spirit && status.m_startEffects != s.m_startEffects)
			return;
		
		StatusEffect wanted = spirit ? s : ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectBurning);
		// Nothing is retriggered when it already shows the wanted effects.
		if (wanted == null || status.m_startEffects == wanted.m_startEffects)
			return;
		
		status.m_startEffects = wanted.m_startEffects;
		// Spirit flames take no variant; fire takes the fire variant.
		status.m_hitVariant = spirit ? (short)-1 : Oils.VariantFor(HitData.DamageType.Fire);
		status.TriggerStartEffects();
	}

	static void Drop(Character c, Subject kind)
	{
		// Runs backwards so removals do not skip entries.
		for (int i = packets.Count - 1; i >= 0; i--)
			if (packets[i].C == c && packets[i].Kind == kind)
				packets.RemoveAt(i);
	}

	static bool Any(Character c, Subject kind)
	{
		foreach (Packet p in packets)
			if (p.C == c && p.Kind == kind)
				return true;
		
		return false;
	}

	// The whole of one ailment on this creature: its packets plus what
	// the game's own effect has left.
	//
	//   burning    its packets, plus m_fireDamageLeft
	//   poison     its packets, plus m_damageLeft
	public static float Left(Character c, Subject kind)
	{
		if (c == null)
			return 0f;

		float packeted = 0f;
		foreach (Packet p in packets)
			if (p.C == c && p.Kind == kind)
				packeted += p.Remaining;

		// The game's own amount is added on top of the packets.
		StatusEffect status = c.GetSEMan()?.GetStatusEffect(Hash(kind));
		return packeted + (status != null ? VanillaLeft(status) : 0f);
	}

	public static float PacketsLeft(Character c, Subject kind)
	{
		float packeted = 0f;
		foreach (Packet p in packets)
			if (p.C == c && p.Kind == kind)
				packeted += p.Remaining;
		return packeted;
	}

	public static int Count(Character c, Subject kind, long fromId = -1L)
	{
		// A negative id counts every player's packets.
		int n = 0;
		foreach (Packet p in packets)
			if (p.C == c && p.Kind == kind && (fromId < 0L || p.FromId == fromId))
				n++;

		return n;
	}

	// Takes up to the given amount out of what is left of this ailment.
	public static float Consume(Character c, Subject kind, float take)
	{
		// Packets only; the game effect's own amount cannot be consumed.
		float total = PacketsLeft(c, kind);
		
		if (c == null || take <= 0f || total <= 0f)
			return 0f;

		// Never takes more than there is.
		take = Mathf.Min(take, total);

		// spread proportionally over every packet of this kind on this creature
		float keep = (total - take) / total;
		
		for (int i = packets.Count - 1; i >= 0; i--)
		{
			Packet p = packets[i];
			if (p.C != c || p.Kind != kind)
				continue;

			p.Owed *= keep;
			p.Left *= keep;
			// Remainders of 0.01 or less are removed.
			if (p.Remaining <= 0.01f)
				packets.RemoveAt(i);
		}
		
		// The effect ends once the last packet of this kind is gone.
		if (!Any(c, kind))
			EndCarrier(c, kind);

		return take;
	}

	// Adds the given seconds of damage to one player's packets at once.
	public static float Surge(Character c, Subject kind, long fromId, float seconds)
	{
		if (c == null || seconds <= 0f)
			return 0f;

		float added = 0f;
		foreach (Packet p in packets)
		{
			if (p.C != c || p.Kind != kind || p.FromId != fromId || p.Dps <= 0f)
				continue;

			// Left is unchanged; the extra is dealt at the next payment.
			float give = p.Dps * seconds;
			p.Owed += give;
			added += give;
		}

		return added;
	}

	// The character has nothing left of the ailment, so the effect can go
	static void EndCarrier(Character c, Subject kind)
	{
		if (c == null)
			return;
	
		SEMan sem = c.GetSEMan();
		StatusEffect se = sem?.GetStatusEffect(Hash(kind));

		// The effect stays while the game's own amount is left or a keystone keeps it up.
		if (se != null && VanillaLeft(se) <= 0.01f && !Keystones.Maintained(se))
			sem.RemoveStatusEffect(Hash(kind), false);
	}

	// Deals what this packet owes through the game's own damage path.
	static void Pay(DamagingAilments.Packet p)
	{
		// Amounts of 0.001 or less are dropped.
		if (p.Owed <= 0.001f)
		{
			p.Owed = 0f;
			return;
		}

		Character c = p.C;
		float pay = p.Owed;
		// Each factor is clamped at zero, so none can turn a payment negative.
		foreach (Func<Packet, float> f in PayFactor)
			pay *= Mathf.Max(0f, f(p));

		HitData hd = new()
		{
			m_point = c.GetCenterPoint(),
			m_hitType = p.Kind == Subject.Burning ? HitData.HitType.Burning : HitData.HitType.Poisoned,
		};

		if (p.Kind == Subject.Burning)
		{
			// A burn splits by its share: 100 at 0.3 is 30 spirit and 70 fire.
			float share = p.Spirit ? Mathf.Clamp01(p.SpiritShare) : 0f;
			hd.m_damage.m_spirit = pay * share;
			hd.m_damage.m_fire = pay * (1f - share);
		}
		else
		{
			hd.m_damage.m_poison = pay;
		}
		
		LastTick = hd.m_damage;
		
		if (p.From != null)
			hd.SetAttacker(p.From);

		// Marks the hit with this flag bit before it is applied.
		HitFlags.Set(hd, 1 << 21);
		// Cleared before the damage is applied, so nothing the damage triggers sees it owed again.
		p.Owed = 0f;

		DamageNumbers.Note(hd, c);

		// The earlier value is kept and restored in finally, even if applying throws.
		HitData.DamageTypes? raw = DamageNet.RawAppliedDamage;
		if (c == Player.m_localPlayer && p.Kind == Subject.Burning)
			DamageNet.RawAppliedDamage = hd.m_damage;
		try
		{
			DamageNet.PayTick(p.From, () => c.ApplyDamage(hd, true, false, HitData.DamageModifier.Normal));
		}
		finally
		{
			DamageNet.RawAppliedDamage = raw;
		}
	}
	
	// Runs every packet forward and pays each one once a second.
	public static void Step()
	{
		if (packets.Count == 0)
			return;

		// All packets measure elapsed time against this one moment.
		float now = Time.time;
		for (int i = packets.Count - 1; i >= 0; i--)
		{
			// a payment may have removed packets
			if (i >= packets.Count)
				continue;

			Packet p = packets[i];
			Character c = p.C;

			// only packets on live creatures we own
			if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
			{
				packets.RemoveAt(i);
				continue;
			}
			SEMan sem = c.GetSEMan();
			// Once the carrier effect is gone its packets pay what they still owe and end.
			if (sem == null || sem.GetStatusEffect(Hash(p.Kind)) == null)
			{
				Accrue(p, now - p.Last);
				p.Last = now;
				Pay(p);
				packets.Remove(p);
				continue;
			}

			float dt = now - p.Last;
			p.Last = now;

			// wet makes burning run out faster
			bool wetFires = p.Kind == Subject.Burning && sem.HaveStatusEffect(SEMan.s_statusEffectWet);
			
			// Wet burning drains time six times as fast while its damage per second stays the
			// same, so it deals less in total.
			float drain = wetFires ? 6f : 1f;
			
			Accrue(p, dt, drain);
			
			bool end = p.Left <= 0f;
			// A packet pays on its last step too, so nothing it owes is lost.
			if (end || now >= p.Next)
			{
				p.Next = now + Interval;
				Pay(p);
			}

			// When the payment killed the creature, all its packets of this kind go at once.
			if (c.IsDead())
			{
				Drop(c, p.Kind);
				continue;
			}

			if (end)
			{
				packets.Remove(p);
				if (!Any(c, p.Kind))
					EndCarrier(c, p.Kind);

				// Ending a spirit burn can switch the flame back to fire.
				if (p.Kind == Subject.Burning)
				{
					StatusEffect se = sem.GetStatusEffect(Hash(p.Kind));
					if (se != null)
						RefreshFlame(c, se);
				}
			}
		}
	}

	/// <summary>
	/// One list for every creature and player; all lookups scan it in full.
	/// </summary>
	static readonly List<Packet> packets = [];

	// Told each time an ailment is applied.
	public static readonly List<Action<Subject, Character, Player>> Applied = [];

	// Factors on what each payment deals.
	public static readonly List<Func<Packet, float>> PayFactor = [];

	/// <summary>
	/// Clearing on scene end keeps packets from holding characters of a scene that is gone.
	/// </summary>
	[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
	static class SceneEnd
	{
		static void Postfix() => packets.Clear();
	}

	[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
	static class BurnTickAsSpirit
	{
		/// <summary>
		/// High priority has the fire converted before prefixes of lower priority see the hit.
		/// </summary>
		[HarmonyPriority(Priority.High)]
		static void Prefix(HitData hit)
		{
			if (hit == null || hit.m_hitType != HitData.HitType.Burning || hit.m_damage.m_fire <= 0f)
				return;
			// This one prepared hit is left as it is.
			if (hit == Gems.GemHits.PreparedPeriodic)
				return;

			// only the local player's burning ticks are converted here
			if (hit.GetAttacker() is Player pl && pl == Player.m_localPlayer)
				BurnAsSpirit(hit, pl);
		}
	}
}
